using System.IO;
using System.Linq;
using Dravidor.LanguageDrivers.Declarative.XML;
using Xunit;

namespace MelriLor.Tests.Part004
{
	public class XamlDriverTests
	{
		[Fact]
		public void XamlFileIsColouredByTheXmlLexerWithCData()
		{
			var driver = Drivers.ForNewFile("View.xaml", "<Window x:Class=\"A.View\">\n  <x:Code><![CDATA[ if (a<b)\n  ]]></x:Code>\n</Window>", out var path);
			var lines = Drivers.Tokenize(driver.CreateSession(null, null).Tokenizer, File.ReadAllText(path).Split('\n'));

			Assert.IsType<XamlLanguageDriver>(driver);
			Assert.Equal(new object[] { XMLTokenType.Tag, XMLTokenType.Tag, XMLTokenType.AttributeName, XMLTokenType.AttributeAssignment, XMLTokenType.AttributeValue, XMLTokenType.Tag }, lines[0].Select(t => t.Kind));
			Assert.Equal(("<![CDATA[ if (a<b)", (object)XMLTokenType.Text), lines[1].Last());
			Assert.Equal(("  ]]>", (object)XMLTokenType.Text), lines[2][0]);
		}
	}
}
