/// <summary>
/// How a text entry matches the current filter: PartialResultsAvailable means the filter does not
/// match the entry's text.
/// </summary>
public enum SourceMatch
{
	Success,
	PartialResultsAvailable,
}
