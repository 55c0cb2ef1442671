using System;
using System.Linq;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using Xunit;

namespace MelriLor.Tests.Part002
{
	public class OutlineTests
	{
		const string Code = "using System;\nusing System.IO;\nnamespace N\n{\n\tclass C\n\t{\n\t\tint a, b;\n\t\tpublic int P { get; private set; }\n\t\tvoid M(int x, string y)\n\t\t{\n\t\t}\n\t}\n}\n";

		[Fact]
		public void OutlineHasNodesFoldsAndIndexableNames()
		{
			var parser = new CSharpLanguageDriver(new DriverInitArgs(null, null)).OutlineParser;
			var outline = (ReconstructedOutline)parser.ComputeSemanticOutline(new LocatedReference(Code, 0), null);

			Assert.Equal(new[] { "(using directives)", "N" }, outline.TopLevelNodes.Select(n => n.ToString()).ToArray());
			Assert.Equal(2, outline.TopLevelNodes[0].ChildNodes.Length);
			var type = outline.TopLevelNodes[1].ChildNodes.Single(n => n.Name.NodeType == "class");
			var members = type.ChildNodes.Where(n => n.Name.PrimaryName != null).ToArray();
			Assert.Equal(new[] { "<a,b>", "P", "M" }, members.Select(n => n.Name.PrimaryName).ToArray());
			var method = members[2];
			Assert.Equal("(int,string)", method.Name.Disambiguation);
			Assert.Equal(8, method.EntireRange.InclusiveStart.Line);
			Assert.Equal(10, method.EntireRange.ExclusiveEnd.Line);

			var path = new SymbolPath();
			Assert.True(method.ComputeIndexableName(ref path));
			Assert.Equal("N/C/M", string.Join("/", Enumerable.Range(0, path.Depth).Select(i => path[i].Text)));
			Assert.Equal(IndexableNameSubtype.Function, path.Subtype);

			// Folds, innermost first: the property's accessor list, the method body, the class and the namespace.
			Assert.Equal(new[] { "property P", "method M", "class C", "namespace N" }, outline.CollectEntries().Select(e => e.Caption).ToArray());

			CSharpOutlineParser.ValidateSyntax(Code);
			Assert.Throws<Exception>(() => CSharpOutlineParser.ValidateSyntax("class C { void M( }"));
		}
	}
}
