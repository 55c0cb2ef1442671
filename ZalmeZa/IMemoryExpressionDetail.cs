/// <summary>
/// Marks the memory detail of a watched expression.
/// </summary>
public interface IMemoryExpressionDetail
{
}
