/// <summary>
/// Marks the object on whose behalf an edit is made; listeners tell edits apart by its type.
/// </summary>
public interface IEditRequestor
{
}
