using System.IO;
using System.Linq;
using CppProjectEngine.Interfaces;
using Dravidor.LanguageDrivers.Cpp;
using Xunit;
using ZalmeZa.Parsing.SemanticOutline;

namespace MelriLor.Tests.Part006
{
	public class CMakeDriverTests
	{
		const string Text = "cmake_minimum_required(VERSION 3.10) # min\nfunction(add_app NAME)\n  add_executable(${NAME} \"main.c\")\nendfunction()\nset(FILES\n  foo(bar))\nadd_app(demo)";

		static ICodeOrganizationService DriverFor(string text, out string path)
		{
			path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "CMakeLists.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return Part004.Drivers.Registry.GetComponentForFile<VisualGdbLanguageServiceProps, ICodeOrganizationService>(path).Convert(new VisualGdbLanguageServiceProps());
		}

		[Fact]
		public void CMakeListsIsColouredWithDepthCarriedAcrossLines()
		{
			var driver = DriverFor(Text, out var path);
			Assert.IsType<CMakeLanguageDriver>(driver);
			var lines = Part004.Drivers.Tokenize(driver.CreateDocumentDriver(null, null).Tokenizer, File.ReadAllText(path).Split('\n'));

			Assert.Equal(("cmake_minimum_required", (object)HighLevelCMakeTokenType.Statement), lines[0][0]);
			Assert.Equal(("# min", (object)HighLevelCMakeTokenType.Comment), lines[0].Last());
			Assert.Equal(new[] { ("add_executable", (object)HighLevelCMakeTokenType.Statement), ("(", HighLevelCMakeTokenType.Text), ("${NAME}", HighLevelCMakeTokenType.Variable), ("\"main.c\"", HighLevelCMakeTokenType.Literal), (")", HighLevelCMakeTokenType.Text) }, lines[2]);
			Assert.Equal(("foo", (object)HighLevelCMakeTokenType.Text), lines[5][0]);
			Assert.Equal(("add_app", (object)HighLevelCMakeTokenType.Statement), lines[6][0]);
		}

		[Fact]
		public void CMakeListsOutlineFoldsFunctionBlocksWithIndexableNames()
		{
			var driver = DriverFor(Text, out var path);
			var outline = (CMakeReconstructedOutline)driver.OutlineParser.ComputeSemanticOutline(new LocatedReference(File.ReadAllText(path), 0), null);

			Assert.Equal(new[] { ("cmake_minimum_required", 0, 0), ("add_app", 1, 3), ("set", 4, 5), ("add_app", 6, 6) }, outline.TopLevelNodes.Select(n => (n.Name.PrimaryName, n.EntireRange.InclusiveStart.Line, n.EntireRange.ExclusiveEnd.Line)));
			Assert.Equal("function", outline.TopLevelNodes[1].Name.NodeType);
			Assert.Equal(new[] { "add_app()", "set" }, outline.ToIndexableNames().Select(n => n.Name));
		}
	}
}
