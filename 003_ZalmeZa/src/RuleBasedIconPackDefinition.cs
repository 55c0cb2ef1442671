/// <summary>
/// An icon pack given by a rules file and the folder its icons lie in; an icon path that starts
/// with '@' is taken relative to that folder. The default value names no pack.
/// </summary>
public struct RuleBasedIconPackDefinition
{
	public readonly string RulesFile;
	public readonly string BasePath;

	public RuleBasedIconPackDefinition(string rulesFile, string basePath)
	{
		RulesFile = rulesFile;
		BasePath = basePath;
	}

	public bool IsRegistered() => RulesFile != null;
}
