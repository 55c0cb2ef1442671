using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class OutlineDiffAndMergeTests
	{
		const string Code = "namespace N\n{\n\tclass C\n\t{\n\t\tint A()\n\t\t{\n\t\t\treturn 1;\n\t\t}\n\n\t\tint B()\n\t\t{\n\t\t\treturn 2;\n\t\t}\n\t}\n}";

		class Settings : IEditingParamsProvider
		{
			public EditingParameters GetParameters(DocumentPath path) => EditingParameters.Default;
		}

		[Fact]
		public void AnAnswerIsMergedIntoTheQuotedFileByItsOutline()
		{
			var parser = new CSharpLanguageDriver(new DriverInitArgs(null, null)).OutlineParser;
			var outline = WrappedSemanticOutline.Wrap(parser.ComputeSemanticOutline(new LocatedReference(Code, 0), null));
			var ns = outline.TopLevelNodes.AllNodes.Single();
			var type = ns.ChildNodes.AllNodes.Single();
			var quoting = new OutlineMerger2(outline, null);
			quoting.SetQuoteDetail(ns, Priority2.High);
			quoting.SetQuoteDetail(type, Priority2.High);
			quoting.SetQuoteDetail(type.ChildNodes.AllNodes.Last(), Priority2.Critical);
			var request = new MergeRequest(Code.Split('\n'), "C.cs", new DocumentPath("/src/C.cs"), true, 0, null);
			var quoted = quoting.Merge(outline, request);
			// Only B is quoted whole; its namespace and class are quoted around it.
			Assert.Equal("namespace N|{|\tclass C|\t{|\t\tint B()|\t\t{|\t\t\treturn 2;|\t\t}|\t}|}", string.Join("|", quoted.Lines));

			// The answer replaces B and adds D after it.
			var patches = new PatchBuilder();
			var answer = new Snippet { Name = "C.cs", Lines = "namespace N\n{\n\tclass C\n\t{\n\t\tint B()\n\t\t{\n\t\t\treturn 3;\n\t\t}\n\n\t\tint D()\n\t\t{\n\t\t\treturn 4;\n\t\t}\n\t}\n}".Split('\n') };
			new OutlineMerger(new[] { quoted }, new Settings()).ImportSnippets(1, new[] { answer }, patches);
			Assert.Empty(patches.PendingEdits);
			var file = patches.Files.Single();
			Assert.Equal("/src/C.cs", file.File.FullPath);
			var differ = new EditSet(file.Edits).ApplyTo(Code, "C.cs");
			Assert.Equal(Code.Replace("return 2;", "return 3;").Replace("\t\t}\n\t}", "\t\t}\n\n\t\tint D()\n\t\t{\n\t\t\treturn 4;\n\t\t}\n\t}"), differ.Modified.Text);

			// An answer given as a diff of the quote: a hunk by its source line, and one found by its context lines.
			var diff = new Snippet { Name = "C.cs", MetadataJson = "{\"id\": \"e1\", \"type\": \"patch\", \"summary\": \"B returns 5\"}", Lines = new[] { "@@12", "-\t\t\treturn 2;", "+\t\t\treturn 5;" } };
			var context = new Snippet { Name = "C.cs", MetadataJson = "{\"id\": \"e2\", \"type\": \"patch\"}", Lines = new[] { " \t\tint B()", "-\t\t{", "+\t\t{ // B" } };
			patches = new PatchBuilder();
			new DiffApplier2(new[] { quoted }, new Settings()).ApplyPatches(0, new[] { diff, context }, patches, out var rejected);
			Assert.Empty(rejected);
			Assert.Equal(new[] { "11-12:\t\t\treturn 5;", "10-11:\t\t{ // B" }, patches.Files.Single().Edits.Select(e => e.Start + "-" + e.Limit + ":" + string.Join("|", e.NewLines)));
		}
	}
}
