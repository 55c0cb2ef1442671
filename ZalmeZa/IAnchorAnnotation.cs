/// <summary>
/// What an anchor in an editor document carries: the annotation that follows the anchor as the text is edited.
/// </summary>
public interface IAnchorAnnotation
{
}
