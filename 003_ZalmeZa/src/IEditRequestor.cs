/// <summary>
/// The one that asks for an edit of a document; edits and undo groups name it.
/// </summary>
public interface IEditRequestor
{
}
