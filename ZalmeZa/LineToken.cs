/// <summary>
/// A fragment that is attached to an editor line, such as a layer or a status selector.
/// </summary>
public interface LineToken
{
}
