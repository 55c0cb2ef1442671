/// <summary>
/// What an IElementFactory is asked to create. Written from its one caller (EditorInterfaces.cs):
/// nothing in the first commit builds one or reads a member of it.
/// </summary>
public class ElementSpec
{
}
