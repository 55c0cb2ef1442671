namespace ZalmeZa.Debugging.Tracing.Annotations;

/// <summary>
/// Strongly typed wrapper for a serialized tool call summary.
/// </summary>
public struct AIToolCallSummary
{
	public string Summary;
	/// <summary>
	/// Optional, and null when the constructor is given only a summary.
	/// </summary>
	public string Result;

	/// <summary>
	/// Creates a strongly typed serializable tool call summary.
	/// </summary>
	public AIToolCallSummary(string summary, string result = null)
	{
		Summary = summary;
		Result = result;
	}
}

/// <summary>
/// Strongly typed wrapper for a serialized control step summary.
/// </summary>
public struct AIControlStepSummary
{
	public string RawAIReply;
	/// <summary>
	/// Snapshots built from a single raw reply use -1 here.
	/// </summary>
	public int StepNumber;

	/// <summary>
	/// Creates a strongly typed serialized control step summary.
	/// </summary>
	public AIControlStepSummary(string rawAIReply, int stepNumber)
	{
		// The reply text is stored exactly as passed, with no check for null or empty.
		RawAIReply = rawAIReply;
		StepNumber = stepNumber;
	}
}
