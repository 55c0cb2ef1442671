/// <summary>
/// An expression resolved against its parse request.
/// </summary>
public class ResolvedExpression
{
}
