// Stand-in for the IDE shell that hosts the 001 plug-in (the shell is not part of this project):
// its start. It makes the workspace and the services, hands them to every class that asks to be
// attached as a portable project host, and opens projects and language drivers for them.
using System;
using System.IO;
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

	/// <summary>
	/// The shell keeps its settings under configurationDirectory; languageDrivers gives the
	/// driver of a language id.
	/// </summary>
	public StandInShell(string configurationDirectory, Func<string, object> languageDrivers)
	{
		var dispatcher = new Dispatcher();
		UIContext = new UIContext(new CommandNode("Shell", null), dispatcher);
		Workspace = new ProjectWorkspace(UIContext, AppDomain.CurrentDomain.BaseDirectory);
		Services = new HostServices(Workspace);
		Services.Core.Shell.ConfigurationDirectory = configurationDirectory;
		Directory.CreateDirectory(configurationDirectory);
		Host = new IDEHost(Services, new PortableHostObject(dispatcher, MessageBoxes), languageDrivers);
		Core = new VisualGDBProjectCore(UIContext, Host);
	}

	/// <summary>
	/// Creates the plug-in hosts, as their [AttachToRuntime] attributes ask.
	/// </summary>
	public IPortableProjectHost[] Start() => PortableHosts = Core.AttachPlugins<IPortableProjectHost>();

	public IPortableProject OpenProject(string settingsFile) => Services.OpenProject(settingsFile);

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
