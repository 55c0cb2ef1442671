namespace Dravidor.LanguageDrivers.Cpp
{
	[LanguageName("CMake")]
	public enum HighLevelCMakeTokenType : int
	{
		Text = 0,         //normal text
		/// <summary>
		/// Set only by the high-level tokenizer, which looks at the next token; the low-level
		/// tokenizer never produces it.
		/// </summary>
		Statement = 1,    //command name followed by '('
		Comment = 2,      //line, bracket and outer comments
		Literal = 3,      //string literal
		Variable = 4,     //variable reference
	}
}
