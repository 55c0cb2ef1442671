/*
 * A document to act on, given as a default path plus either a position resolver with an optional
 * override path, or a target provider. Each constructor leaves the other pair null or default.
 */
using ZalmeZa.Documents;

public struct DocumentTarget
{
	public readonly DocumentPath DefaultPath;
	public readonly DocumentPath OverridePath;
	public readonly IDocumentTargetProvider Provider;
	public readonly IHasPosition Resolver;

	public DocumentTarget(DocumentPath defaultPath, IHasPosition resolver, DocumentPath overridePath = default(DocumentPath))
	{
		Provider = null;
		DefaultPath = defaultPath;
		OverridePath = overridePath;
		Resolver = resolver;
	}

	public DocumentTarget(DocumentPath defaultPath, IDocumentTargetProvider provider)
	{
		OverridePath = default(DocumentPath);
		Resolver = null;
		DefaultPath = defaultPath;
		Provider = provider;
	}

	/// <summary>
	/// The override is used only when it is valid. A target built without one falls back to
	/// DefaultPath.
	/// </summary>
	public DocumentPath EffectivePath => OverridePath.IsValid ? OverridePath : DefaultPath;
}
