using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using ZalmeZa.Documents;

namespace MelriLor.Tests.Part005
{
	/// <summary>
	/// A small .csproj on disk, opened through the C# plug-in that the component registry gives, whose loader
	/// starts the C# project host stand-in found where the loader looks (the registry value).
	/// </summary>
	public class ProjectHostFixture : IDisposable
	{
		public const string Shapes = "namespace Shapes\n{\n\tpublic class Base\n\t{\n\t\tpublic virtual int Run() { return 1; }\n\t}\n\tpublic class Derived : Base\n\t{\n\t\tpublic override int Run() { return 2; }\n\t}\n\tclass User\n\t{\n\t\tint Use(Base b)\n\t\t{\n\t\t\treturn b.Run();\n\t\t}\n\t}\n}\n";

		public readonly string Root = Path.Combine(Path.GetTempPath(), "melrilor-cs-" + Guid.NewGuid().ToString("N"));
		public readonly ProjectWorkspace Workspace;
		public readonly PluginHost Host;
		public readonly CSharpProject Project;

		public string ShapesPath => Path.Combine(Root, "App", "Code", "Shapes.cs");

		public ProjectHostFixture()
		{
			Registry.SetValue(@"HKEY_CURRENT_USER\Software\Dravidor\CSProjectHost", "Location", HostProgram);
			Workspace = new ProjectWorkspace(new UIContext(new CommandNode("Shell", null), new Dispatcher()), Root);
			Host = new PluginHost(new HostServices(Workspace));
			Project = Load("App");
		}

		/// <summary>
		/// Writes the project under Root/name and opens it in the workspace, as the shell opens a project.
		/// </summary>
		public CSharpProject Load(string name)
		{
			string directory = Path.Combine(Root, name);
			Directory.CreateDirectory(Path.Combine(directory, "Code"));
			Directory.CreateDirectory(Path.Combine(directory, "Views"));
			File.WriteAllText(Path.Combine(directory, name + ".csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\">\n<ItemGroup><ProjectReference Include=\"../Lib/Lib.csproj\" /></ItemGroup>\n</Project>\n");
			File.WriteAllText(Path.Combine(directory, "Code", "Shapes.cs"), Shapes);
			File.WriteAllText(Path.Combine(directory, "Views", "Main.xaml.cs"), "partial class Main { }\n");
			File.WriteAllText(Path.Combine(directory, "Broken.cs"), "class Broken { int x = ; }\n");

			var loaded = new ManualResetEvent(false);
			var site = new ProjectHosts.ConnectedHost(Workspace);
			// The component registry gives the plug-in's project type for the file, as it gives drivers.
			string file = Path.Combine(directory, name + ".csproj");
			var project = (CSharpProject)Part004.Drivers.Registry.GetComponentForFile<ProjectCreationContext, IPortableProject>(file).Convert(new ProjectCreationContext(
				ObjectSystemHelpers.CreateEditorContext(Workspace.GetUIContext().Node, "Projects"), new DocumentPath(file), site, Host));
			Workspace.Documents.Add(site.Project = project);
			// The host program starts and loads the project on the loader's thread.
			project.Loaded += (s, e) => loaded.Set();
			loaded.WaitOne(TimeSpan.FromSeconds(60));
			return project;
		}

		/// <summary>
		/// The host stand-in as the test project builds it, in the configuration of the tests.
		/// </summary>
		static string HostProgram
		{
			get
			{
				var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
				var repository = output;
				while (!Directory.Exists(Path.Combine(repository.FullName, "stubs", "CSharpProjectHost")))
					repository = repository.Parent;
				return Path.Combine(repository.FullName, "stubs", "CSharpProjectHost", "bin", output.Parent.Name, output.Name, "CSharpProjectHost.exe");
			}
		}

		public void Dispose()
		{
			// Closing the workspace makes the loader stop the host program.
			Workspace.Close();
			Directory.Delete(Root, true);
		}
	}
}
