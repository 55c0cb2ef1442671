/// <summary>
/// Marks the raw buffer detail of a watched expression.
/// </summary>
public interface IBufferExpressionDetail
{
}
