/// <summary>
/// The base of the file entries; it adds no members of its own.
/// </summary>
public interface IPathItem
{
}
