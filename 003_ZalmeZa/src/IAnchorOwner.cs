/// <summary>
/// Marks a span that owns an editor anchor.
/// </summary>
public interface IAnchorOwner
{
}
