using System;
using System.IO;

namespace MelriLor.Tests.Part001
{
	/// <summary>
	/// The stand-in shell, with the plug-in started in it unless startPlugin is false (its start
	/// docks tool windows with WPF's Dock), and a small CMake project on disk.
	/// </summary>
	sealed class ShellFixture : IDisposable
	{
		public readonly string Root = Path.Combine(Path.GetTempPath(), "Part001-" + Guid.NewGuid().ToString("N"));
		public readonly StandInShell Shell;
		public readonly PortableHost Host;

		public ShellFixture(bool startPlugin = true)
		{
			Directory.CreateDirectory(Root);
			Shell = new StandInShell(Path.Combine(Root, "config"));
			if (startPlugin)
				Host = (PortableHost)Shell.Start()[0];
		}

		public string ProjectDirectory => Path.Combine(Root, "demo");

		public string SettingsFile => Path.Combine(ProjectDirectory, "demo.vgdbproj");

		/// <summary>
		/// Writes a C program, its CMakeLists.txt and the project's settings file.
		/// </summary>
		public VisualGDBProject OpenProject()
		{
			WriteProject();
			return (VisualGDBProject)Shell.OpenProject(SettingsFile);
		}

		public void WriteProject()
		{
			Directory.CreateDirectory(ProjectDirectory);
			File.WriteAllText(Path.Combine(ProjectDirectory, "CMakeLists.txt"), "cmake_minimum_required(VERSION 3.10)\nproject(demo C)\nadd_executable(demo main.c)\n");
			File.WriteAllText(Path.Combine(ProjectDirectory, "main.c"), "int main(void)\n{\n\treturn 0;\n}\n");
			File.WriteAllText(SettingsFile, @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
	<Project xsi:type=""EmbeddedProjectSubsystemSettings"" />
	<Build xsi:type=""CMakeBuildSubsystemSettings"">
		<CMakeCommand><Command>cmake</Command></CMakeCommand>
		<MakeCommandTemplate><Command>make</Command></MakeCommandTemplate>
		<BinaryDirectory>build/$(ConfigurationName)</BinaryDirectory>
		<CMakeMakefileType>Unix Makefiles</CMakeMakefileType>
	</Build>
</VisualGDBProjectSettings2>
");
		}

		public void Dispose()
		{
			try
			{
				Directory.Delete(Root, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
