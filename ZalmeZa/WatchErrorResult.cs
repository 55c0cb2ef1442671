using System;

/// <summary>
/// A live watch that failed to evaluate: its expression and the error.
/// </summary>
public class WatchErrorResult : ExpressionErrorResult
{
	public WatchErrorResult(string expression, Exception exception)
		: base(expression, exception)
	{
	}
}
