/// <summary>
/// A node that can be checked in a tree.
/// </summary>
public interface CheckedNode
{
}
