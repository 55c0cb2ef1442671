/// <summary>
/// A status view row that shows two values.
/// </summary>
public interface ITwoValueStatusViewNode
{
}
