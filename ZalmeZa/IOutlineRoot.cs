/// <summary>
/// The root of an outline, handed back as it is.
/// </summary>
public interface IOutlineRoot
{
}
