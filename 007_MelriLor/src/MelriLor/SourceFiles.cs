using System;
using System.IO;

namespace MelriLor
{
	/// <summary>
	/// The files the program is started with (the installer associates source files with it): each becomes an editor
	/// document tokenized by the language driver that the component registry gives for its name.
	/// </summary>
	public static class SourceFiles
	{
		/// <summary>
		/// The registry of the program's components; the program is scanned into the folder when its file is missing
		/// or older than the program.
		/// </summary>
		public static ComponentRegistry LoadRegistry(string folder)
		{
			string program = typeof(SourceFiles).Assembly.Location;
			string registryFile = Path.Combine(folder, ComponentRegistry.RegistryFileName);
			if (File.GetLastWriteTimeUtc(registryFile) < File.GetLastWriteTimeUtc(program))
			{
				Directory.CreateDirectory(folder);
				XmlSerializationHelper.SaveFile(ComponentRegistry.ScanSnapshot(Path.GetDirectoryName(program), new[] { program }), registryFile);
			}
			return new ComponentRegistry(Path.GetDirectoryName(program), registryFile);
		}

		public static EditorDocument Open(ComponentRegistry registry, string path)
		{
			var document = new EditorDocument(null, new TextDocument(File.ReadAllText(path)), false, null, null);
			document.Editor = registry.GetComponentForFile<DriverInitArgs, IDriverInfo>(path)?.Convert(new DriverInitArgs(null, null))?.CreateSession(new SessionContext(), new ScopeInfo());
			return document;
		}
	}
}
