/// <summary>
/// Marks the string detail of a watched expression.
/// </summary>
public interface IStringExpressionDetail
{
}
