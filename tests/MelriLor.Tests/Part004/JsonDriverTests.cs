using System.IO;
using System.Linq;
using Xunit;

namespace MelriLor.Tests.Part004
{
	public class JsonDriverTests
	{
		const string Text = "{\n  \"name\": \"x\",\n  \"items\": [\n    { \"id\": 1 },\n    [ 2 ]\n  ],\n  \"nested\": {\n    \"deep\": { }\n  }\n} /* end\n */";

		[Fact]
		public void JsonFileIsColouredAndOutlinedByKeyAndIndexWithFolds()
		{
			var driver = Drivers.ForNewFile("data.json", Text, out var path);
			Assert.IsType<JsonLanguageDriver>(driver);
			var text = File.ReadAllText(path);
			var lines = Drivers.Tokenize(driver.CreateSession(null, null).Tokenizer, text.Split('\n'));

			Assert.Equal(new[] { ("\"name\"", (object)Lexer.TokenType.String), (":", Lexer.TokenType.Punctuation), ("\"x\"", Lexer.TokenType.String), (",", Lexer.TokenType.Punctuation) }, lines[1]);
			Assert.Equal(("1", (object)Lexer.TokenType.Number), lines[3][3]);
			Assert.Equal(("/* end", (object)Lexer.TokenType.MultiLineComment), lines[9][1]);
			Assert.Equal(new[] { (" */", (object)Lexer.TokenType.MultiLineComment) }, lines[10]);

			var outline = (OutlineResultBase)driver.OutlineParser.ComputeSemanticOutline(new LocatedReference(text, 0), null);
			Assert.Equal(new[] { "items", "nested" }, outline.TopLevelNodes.Select(n => n.Name.PrimaryName));
			Assert.Equal(new[] { "[0]", "[1]" }, outline.TopLevelNodes[0].ChildNodes.Select(n => n.Name.PrimaryName));
			Assert.Equal("deep", outline.TopLevelNodes[1].ChildNodes.Single().Name.PrimaryName);
			Assert.Equal(new[] { (2, 12, 5, 2), (6, 13, 8, 2) }, outline.GetElisions().Select(e => (e.Range.InclusiveStart.Line, e.Range.InclusiveStart.CharOffset, e.Range.ExclusiveEnd.Line, e.Range.ExclusiveEnd.CharOffset)));

			outline = (OutlineResultBase)driver.OutlineParser.ComputeSemanticOutline(new LocatedReference("{\n  \"a\": [\n  ],\n  \"b\": {\n  }\n}", 0), null);
			Assert.Equal(new[] { "a", "b" }, outline.TopLevelNodes.Select(n => n.Name.PrimaryName));
			Assert.Equal(new[] { (1, 8, 2, 2), (3, 8, 4, 2) }, outline.GetElisions().Select(e => (e.Range.InclusiveStart.Line, e.Range.InclusiveStart.CharOffset, e.Range.ExclusiveEnd.Line, e.Range.ExclusiveEnd.CharOffset)));
		}

		[Fact]
		public void UnclosedValueIsOutlinedWithoutEndOrFold()
		{
			var driver = Drivers.ForNewFile("partial.json", "{\n  \"list\": [\n    1,", out var path);
			var outline = (OutlineResultBase)driver.OutlineParser.ComputeSemanticOutline(new LocatedReference(File.ReadAllText(path), 0), null);

			var list = outline.TopLevelNodes.Single();
			Assert.Equal("list", list.Name.PrimaryName);
			Assert.False(list.EntireRange.IsValid);
			Assert.Empty(outline.GetElisions());
		}
	}
}
