using System.IO;
using System.Linq;
using Dravidor.LanguageDrivers.Declarative.XML;
using Xunit;

namespace MelriLor.Tests.Part004
{
	public class HtmlDriverTests
	{
		[Fact]
		public void HtmlFileIsColouredWithPlainScriptBodyAndOutlined()
		{
			var driver = Drivers.ForNewFile("page.html", "<html><body>\n<script>if (a < b) x();</script>\n<p class=\"c\">t &amp; u</p>\n</body></html>", out var path);
			Assert.IsType<HtmlLanguageDriver>(driver);
			var text = File.ReadAllText(path);
			var lines = Drivers.Tokenize(driver.CreateSession(null, null).Tokenizer, text.Split('\n'));

			Assert.Equal(new[] { "<", "script", ">", "if (a < b) x();", "</", "script", ">" }, lines[1].Select(t => t.Text));
			Assert.Null(lines[1][3].Kind);
			Assert.Contains(("&amp;", (object)XMLTokenType.EscapedCharacter), lines[2]);
			Assert.Contains(("\"c\"", (object)XMLTokenType.AttributeValue), lines[2]);

			var html = driver.OutlineParser.ComputeSemanticOutline(new LocatedReference(text, 0), null).TopLevelNodes.Single();
			var body = html.ChildNodes.Single();
			Assert.Equal(("html", "body"), (html.Name.PrimaryName, body.Name.PrimaryName));
			Assert.Equal(new[] { "script", "p" }, body.ChildNodes.Select(n => n.Name.PrimaryName));
			Assert.Equal("embedded object", body.ChildNodes[0].ChildNodes.Single().Name.NodeType);
		}
	}
}
