using System.Linq;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class TokenizerTests
	{
		[Fact]
		public void LogicalLineFollowsContinuationsAndSkipsTrivia()
		{
			var tokenizer = new CStyleTokenizer(null, null, false);
			const string source = "#define TWICE(a) \\\n  ((a) * 2) /* doubled\n  value */\nint x;\n";

			var lines = tokenizer.TokenizeLines(source, 0).ToArray();
			Assert.Equal(new[] { 0, 1, 2 }, lines.Select(l => l.Line.LineNumber));
			Assert.True(lines[0].Line.EndsInContinuation);
			Assert.True(lines[1].Line.EndsInContinuation);

			var tokens = tokenizer.ToLineTokens(lines, SkipTrivia: true).ToArray();
			Assert.Equal("#define TWICE ( a ) ( ( a ) * 2 )", string.Join(" ", tokens.Select(t => t.Text)));
			Assert.Equal(CStyleTokenizer.TokenType.PreprocessorDirective, tokens[0].Token.Type);
			Assert.Equal(2, tokens[5].Start.CharOffset);
			Assert.Empty(tokenizer.ToLineTokens(lines, SkipDirectives: true));
		}
	}
}
