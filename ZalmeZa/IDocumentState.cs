/// <summary>
/// The state of an open document, handed back as it is.
/// </summary>
public interface IDocumentState
{
}
