using MelriLor.Shared;

namespace MelriLor
{
	/// <summary>
	/// What the installer registers for this program: shortcuts, file associations, App Paths and the uninstall entry.
	/// </summary>
	public static class Settings
	{
		public static readonly InstallableProductSummary DefaultInstance = new InstallableProductSummary
		{
			ProductName = "MelriLor",
			ProductVersion = typeof(Settings).Assembly.GetName().Version.ToString(),
			ProductURL = "",
			MainExeName = "MelriLor.exe",
			ShellProgID = "MelriLor.SourceFile",
			ExeSymlinkName = "melrilor",
			FileExtensions = new[]
			{
				new AssociatedFileExtension { Extension = ".cs", Description = "C# source file" },
				new AssociatedFileExtension { Extension = ".xml", Description = "XML file" },
				new AssociatedFileExtension { Extension = ".json", Description = "JSON file" },
				new AssociatedFileExtension { Extension = ".cmake", Description = "CMake script" },
			},
		};
	}
}
