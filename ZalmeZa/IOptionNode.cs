/// <summary>
/// An option that navigation and toggle settings take.
/// </summary>
public interface IOptionNode : IAnchorAnnotation
{
}
