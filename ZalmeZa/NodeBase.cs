/// <summary>
/// The base of the nodes of a settings tree.
/// </summary>
public class NodeBase
{
}
