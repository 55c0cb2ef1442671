/// <summary>
/// Host names of the two built-in machine shortcuts, plus a legacy spelling.
/// </summary>
public class HostShortcutNames
{
	public const string BuildMachineName = "BuildMachine";
	public const string DeploymentMachineName = "DeploymentMachine";
	public const string LegacyDeploymentMachineName = "DeploymnentMachine";
}
