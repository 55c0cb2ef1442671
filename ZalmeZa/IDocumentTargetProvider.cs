/// <summary>
/// The provider that a document target names instead of a resolver.
/// </summary>
public interface IDocumentTargetProvider
{
}
