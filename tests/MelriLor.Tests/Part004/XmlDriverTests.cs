using System.IO;
using System.Linq;
using Dravidor.LanguageDrivers.Declarative.XML;
using Xunit;
using ZalmeZa.Parsing.SemanticOutline;

namespace MelriLor.Tests.Part004
{
	public class XmlDriverTests
	{
		const string Text = "<root a='1' b=\"2\">\n  <!-- one\n  two -->\n  <item id=\"x\"/>\n  <item><![CDATA[ <no tag>\n  ]]></item>\n</root>";

		[Fact]
		public void XmlFileIsColouredAcrossLinesAndOutlinedByElement()
		{
			var driver = Drivers.ForNewFile("doc.xml", Text, out var path);
			Assert.IsType<XmlLanguage>(driver);
			var lines = Drivers.Tokenize(driver.CreateSession(null, null).Tokenizer, File.ReadAllText(path).Split('\n'));

			Assert.Equal(new object[] { "<", XMLTokenType.Tag, "root", XMLTokenType.Tag, "a", XMLTokenType.AttributeName, "=", XMLTokenType.AttributeAssignment, "'1'", XMLTokenType.AttributeValue, "b", XMLTokenType.AttributeName, "=", XMLTokenType.AttributeAssignment, "\"2\"", XMLTokenType.AttributeValue, ">", XMLTokenType.Tag },
				lines[0].SelectMany(t => new[] { t.Text, t.Kind }).ToArray());
			Assert.Equal(("<!-- one", (object)XMLTokenType.Comment), lines[1].Last());
			Assert.Equal(new[] { ("  two -->", (object)XMLTokenType.Comment) }, lines[2]);
			Assert.Equal(("<![CDATA[ <no tag>", (object)XMLTokenType.Text), lines[4].Last());
			Assert.Equal(("  ]]>", (object)XMLTokenType.Text), lines[5][0]);
			Assert.Equal(("</", (object)XMLTokenType.Tag), lines[5][1]);

			var root = driver.OutlineParser.ComputeSemanticOutline(new LocatedReference(File.ReadAllText(path), 0), null).TopLevelNodes.Single();
			Assert.Equal("root", root.Name.PrimaryName);
			Assert.Equal((0, 6), (root.EntireRange.InclusiveStart.Line, root.EntireRange.ExclusiveEnd.Line));
			Assert.Equal(new[] { ("item", 3, 3), ("item", 4, 5) }, root.ChildNodes.Select(n => (n.Name.PrimaryName, n.EntireRange.InclusiveStart.Line, n.EntireRange.ExclusiveEnd.Line)));

			var mixed = driver.OutlineParser.ComputeSemanticOutline(new LocatedReference("<r>\n<a><b>\n</a>\n</b>\n</r>", 0), null).TopLevelNodes.Single();
			Assert.Equal("a", mixed.ChildNodes[0].Name.PrimaryName);
		}
	}
}
