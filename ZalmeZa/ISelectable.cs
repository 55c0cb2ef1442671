/// <summary>
/// Marks a node that a tree can select.
/// </summary>
public interface ISelectable
{
}
