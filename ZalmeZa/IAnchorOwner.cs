/// <summary>
/// A span that owns an editor anchor at a fixed offset of its line; it is the anchor's annotation.
/// </summary>
public interface IAnchorOwner : IFixedAnchorAnnotation
{
}
