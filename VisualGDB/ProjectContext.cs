using VisualGDB;

/// <summary>
/// What a project's debug sessions reach: the host's GUI dispatcher, the shell's services, and the
/// project's configuration.
/// </summary>
public class ProjectContext
{
	public readonly Dispatcher Dispatcher;
	public readonly HostServices Host;
	public readonly ConfigurationSettings Configuration;

	public ProjectContext(PortableHost host, VisualGDBProjectSettings2 settings)
	{
		Dispatcher = host.Options;
		Host = host.services;
		Configuration = new ConfigurationSettings(settings);
	}

	/// <summary>
	/// The settings of the active configuration; Common holds those that all configurations share.
	/// </summary>
	public class ConfigurationSettings
	{
		public readonly CommonSettings Common;

		public ConfigurationSettings(VisualGDBProjectSettings2 settings)
		{
			Common = new CommonSettings(settings?.Debug);
		}
	}

	public class CommonSettings
	{
		public readonly DebugSubsystemSettings Debug;

		public CommonSettings(DebugSubsystemSettings debug)
		{
			Debug = debug ?? new VisualGDB.Backend.Subsystems.Debugging.EmbeddedDebugSubsystemSettings();
		}
	}
}
