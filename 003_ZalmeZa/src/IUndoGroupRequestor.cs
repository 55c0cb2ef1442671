/// <summary>
/// The one that opens an undo group.
/// </summary>
public interface IUndoGroupRequestor
{
}
