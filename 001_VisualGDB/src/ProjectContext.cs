/// <summary>
/// What a project's debug sessions reach of the plug-in host: its GUI dispatcher and the shell's
/// services.
/// </summary>
public class ProjectContext
{
	public readonly Dispatcher Dispatcher;
	public readonly HostServices Host;

	public ProjectContext(PortableHost host)
	{
		Dispatcher = host.Options;
		Host = host.services;
	}
}
