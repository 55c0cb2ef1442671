namespace ZalmeZa.Editor.Auxiliary
{
	/// <summary>
	/// Base of the requestors that the undo manager hands to the document for its edits.
	/// </summary>
	public abstract class EditRequestorBase : IEditRequestor
	{
	}
}
