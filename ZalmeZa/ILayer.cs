/// <summary>
/// The base of the layer sets; it adds no members of its own.
/// </summary>
public interface ILayer
{
}
