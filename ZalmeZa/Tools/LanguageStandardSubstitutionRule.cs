/*
 * Pairs an old language standard year with its replacement, both as strings.
 */
namespace ZalmeZa.Tools
{
	public struct LanguageStandardSubstitutionRule
	{
		public string OldStandardYear;
		public string NewStandardYear;
	}
}
