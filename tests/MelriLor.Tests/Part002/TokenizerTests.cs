using System.Collections.Generic;
using System.Linq;
using Dravidor.LanguageDriver.CSharp;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using Xunit;

namespace MelriLor.Tests.Part002
{
	public class TokenizerTests
	{
		static string[] Kinds(IEnumerable<LexToken> tokens, string line)
		{
			return tokens.Select(t => ((CSharpTokenizer.TokenFormat)t.Type).TokenType + ":" + t.GetText(line)).ToArray();
		}

		[Fact]
		public void LinesAreColouredWithTheCommentStateCarriedAndTheSessionClassifications()
		{
			// The session keeps semantic classifications once the document subscribes to its project's
			// resolver; the shell's resolver channel gives the subscription.
			var driver = new CSharpLanguageDriver(new DriverInitArgs(null, null));
			var session = driver.CreateSession(new SessionContext(), driver.Subscribe(null, new ResolverRegistry()));
			var request = session.CreateTokenizationRequestTemplate();
			var cache = (SemanticEditorSession.TokenCache)request.Kind;
			// Semantic colouring marks "Foo" on the second line as a type.
			cache.SetTokenTypes(new Dictionary<SourceCoordinates, CSharpTokenType> { { new SourceCoordinates(1, 9), CSharpTokenType.Type } });

			IMatchableNode state = null;
			string[] lines = { "var x = \"s\"; /* open", "still */ Foo.Bar(1);" };
			request.Name = lines[0];
			request.Position = 0;
			var first = Kinds(session.Tokenizer.TokenizeLine(request, ref state), lines[0]);
			Assert.Equal(new[] { "Keyword:var", "Identifier:x", "Operator:=", "Literal:\"s\"", "Operator:;", "Comment:/* open" }, first);
			Assert.NotNull(state);

			request.Name = lines[1];
			request.Position = 1;
			var second = Kinds(session.Tokenizer.TokenizeLine(request, ref state), lines[1]);
			Assert.Equal(new[] { "Comment:still */", "Type:Foo", "Operator:.", "Identifier:Bar", "Operator:(", "Operator:1", "Operator:)", "Operator:;" }, second);
			Assert.Null(state);
		}
	}
}
