/// <summary>
/// An outline node whose body stands between braces.
/// </summary>
interface IBracedNode
{
}
