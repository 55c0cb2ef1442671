/*
 * Holds a watch expression as the user typed it and, only when it differs, an expanded form used
 * for evaluation. PreprocessIfNeeded builds one through the session's Expand.
 */
using MeldeTia;

namespace ZalmeZa.Debugging
{
	/// <summary>
	/// Encapsulates pre-processed and formatted watch expression.
	/// </summary>
	public struct WatchExpressionRequest
	{
		public string Expression;
		/// <summary>
		/// This stays null whenever the preprocessed text equals Expression, so
		/// EvaluatableExpression falls back to Expression.
		/// </summary>
		public string PreprocessedExpressionIfDifferent;

		public string EvaluatableExpression { get { return PreprocessedExpressionIfDifferent ?? Expression; } }

		public WatchExpressionRequest(string expression) { PreprocessedExpressionIfDifferent = null; Expression = expression; }
		/// <summary>
		/// Uses string equality: "a" with preprocessed "a" leaves the field null, while "a" with
		/// "*(int*)a" keeps the second string.
		/// </summary>
		public WatchExpressionRequest(string expression, string preprocessedExpression) { PreprocessedExpressionIfDifferent = null; Expression = expression; if (preprocessedExpression != expression) PreprocessedExpressionIfDifferent = preprocessedExpression; }

		public string UserFriendlyExpression { get { return Expression; } }
		public bool IsValid { get { return Expression != null; } }

		public void AttachPreprocessedExpression(string expression)
		{
			if (expression == Expression)
				PreprocessedExpressionIfDifferent = null;
			else
				PreprocessedExpressionIfDifferent = expression;
		}

		/// <summary>
		/// Any exception thrown while expanding is caught. The request then has no preprocessed
		/// form, so evaluation uses the raw expression.
		/// </summary>
		public static WatchExpressionRequest PreprocessIfNeeded(string expression, IDebugSession2 g)
		{
			try
			{
				var ee = g.Expand(expression);
				return new WatchExpressionRequest(expression, ee);
			}
			catch
			{
				return new WatchExpressionRequest(expression);
			}
		}

		public override string ToString()
		{
			return Expression;
		}

	}
}
