/// <summary>
/// Marks the object on whose behalf a group of edits is made (undo, redo, restoring a saved state).
/// </summary>
public interface IUndoGroupRequestor
{
}
