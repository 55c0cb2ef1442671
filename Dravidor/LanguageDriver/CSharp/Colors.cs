namespace Dravidor.LanguageDriver.CSharp
{
	/// <summary>
	/// The colour slot that a C# token format is drawn with.
	/// </summary>
	public enum Colors
	{
		Unknown,
		IdentifierList,
		CSharpKeyword,
		StringConstant,
		Comment,
		Operator,
	}
}
