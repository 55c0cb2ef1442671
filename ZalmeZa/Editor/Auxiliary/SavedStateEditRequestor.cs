namespace ZalmeZa.Editor.Auxiliary
{
	/// <summary>
	/// Base of the requestors that the undo manager hands to the document for its edits: the document
	/// does not mark their lines unsaved, they bring back the saved states themselves.
	/// </summary>
	public abstract class SavedStateEditRequestor : IEditRequestor
	{
	}
}
