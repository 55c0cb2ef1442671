/*
 * Gives a local node name with its type, or "???" when that is missing. The disambiguation suffix
 * is appended when kind is at least WithSuffix (1).
 */
using ZalmeZa.Parsing.SemanticOutline;

public static class NodeNameExtensions
{
	public static string WithDisambiguation(this LocalVisitableNodeName name, int kind)
	{
		string result = name.NameWithType ?? "???";
		if (kind >= DisambiguationKind.WithSuffix)
			result += name.Disambiguation;
		return result;
	}

	static class DisambiguationKind
	{
		public const int NoSuffix = 0;
		public const int WithSuffix = 1;
	}
}
