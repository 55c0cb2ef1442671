/// <summary>
/// Marks an object that the editor shows as a tag.
/// </summary>
public interface IEditorTag
{
}
