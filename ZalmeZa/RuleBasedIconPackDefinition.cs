/// <summary>
/// An icon pack given by its overrides file (a settings tree) and the folder that its icons lie
/// in; an icon path that starts with '@' is taken relative to that folder. The default value names
/// no pack.
/// </summary>
public struct RuleBasedIconPackDefinition
{
	public readonly string OverridesFile;
	public readonly string BasePath;

	public RuleBasedIconPackDefinition(string overridesFile, string basePath)
	{
		OverridesFile = overridesFile;
		BasePath = basePath;
	}

	public bool IsRegistered() => OverridesFile != null;
}
