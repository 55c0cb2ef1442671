/// <summary>
/// The matches of a text search in an editor view.
/// </summary>
public static class SearchResults
{
	public struct Match
	{
		public readonly int Start;
		public readonly int Length;
		public readonly int Group;

		public Match(int start, int length, int group)
		{
			Start = start;
			Length = length;
			Group = group;
		}
	}
}
