/// <summary>
/// An annotation of an anchor that stays at a fixed offset in its line, such as a decoration that a line-tokenized handler adds.
/// </summary>
public interface IFixedAnchorAnnotation : IAnchorAnnotation
{
}
