// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its start. It makes the workspace and the services, hands them to every class that asks to be
// attached as a portable project host, and opens projects and language drivers for them.
using System;
using System.IO;
using System.Linq;
using CppProjectEngine.Interfaces;
using Dravidor.GUI.Portable.Dialogs;

public class StandInShell
{
	public readonly UIContext UIContext;
	public readonly ProjectWorkspace Workspace;
	public readonly HostServices Services;
	public readonly IDEHost Host;
	public readonly VisualGDBProjectCore Core;
	public readonly MessageBoxLog MessageBoxes = new MessageBoxLog();
	public IPortableProjectHost[] PortableHosts { get; private set; }
	public VisualGDB.Interfaces.IUserApplicationPackage[] Packages { get; private set; }

	readonly string _ConfigurationDirectory;

	/// <summary>
	/// The shell keeps its settings under configurationDirectory. A language's driver is the code
	/// services driver that the component registry lists under its id.
	/// </summary>
	public StandInShell(string configurationDirectory)
	{
		_ConfigurationDirectory = configurationDirectory;
		var dispatcher = new Dispatcher();
		UIContext = new UIContext(new CommandNode("Shell", null), dispatcher);
		Workspace = new ProjectWorkspace(UIContext, AppDomain.CurrentDomain.BaseDirectory);
		Services = new HostServices(Workspace);
		Services.Core.Shell.ConfigurationDirectory = configurationDirectory;
		Directory.CreateDirectory(configurationDirectory);
		Host = new IDEHost(Services, new PortableHostObject(dispatcher, MessageBoxes), FindLanguageDriver);
		Core = new VisualGDBProjectCore(UIContext, Host);
	}

	/// <summary>
	/// Creates the plug-in hosts, as their [AttachToRuntime] attributes ask, and the package
	/// providers that [UserApplicationPackage] marks.
	/// </summary>
	public IPortableProjectHost[] Start()
	{
		PortableHosts = Core.AttachPlugins<IPortableProjectHost>();
		LoadPackages();
		return PortableHosts;
	}

	/// <summary>
	/// The package providers stand apart from the plug-in hosts: they are made from their
	/// attribute alone.
	/// </summary>
	public VisualGDB.Interfaces.IUserApplicationPackage[] LoadPackages()
	{
		return Packages = ComponentRegistry.GetLoadableTypes(typeof(StandInShell).Assembly)
			.Where(t => t.GetCustomAttributes(typeof(VisualGDB.Interfaces.UserApplicationPackageAttribute), false).Length > 0)
			.Select(t => (VisualGDB.Interfaces.IUserApplicationPackage)Activator.CreateInstance(t))
			.ToArray();
	}

	public IPortableProject OpenProject(string settingsFile) => Services.OpenProject(settingsFile);

	/// <summary>
	/// The registry is made by scanning the program once; the driver is built for the shell's C/C++
	/// workspace.
	/// </summary>
	object FindLanguageDriver(string languageID)
	{
		string program = typeof(StandInShell).Assembly.Location;
		string basePath = Path.GetDirectoryName(program);
		string registryFile = Path.Combine(_ConfigurationDirectory, ComponentRegistry.RegistryFileName);
		if (!File.Exists(registryFile))
			XmlSerializationHelper.SaveFile(ComponentRegistry.ScanSnapshot(basePath, new[] { program }), registryFile);
		var props = new VisualGdbLanguageServiceProps
		{
			Project = new CppProject(_ConfigurationDirectory, null),
			WorkspaceSettings = new CppProjectEngine.CLion.CLionLikeWorkspaceSettings(),
			DocumentLifetimes = new DocumentLifetimes(),
		};
		return new ComponentRegistry(basePath, registryFile).GetComponent<VisualGdbLanguageServiceProps, ICodeOrganizationService>(languageID)?.Convert(props);
	}

	/// <summary>
	/// The message boxes that the shell has shown.
	/// </summary>
	public class MessageBoxLog : IMessageBoxProvider
	{
		public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();

		public void ShowMessageBox(string message, CommonMessageBoxImageType type)
		{
			lock (Messages)
				Messages.Add(message);
		}
	}
}
