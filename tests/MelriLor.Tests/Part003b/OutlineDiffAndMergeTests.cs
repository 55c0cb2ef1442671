using System;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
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

		// The editor's side of the outline pane: the presenter only follows its caret.
		class Editor : IEditorEvents
		{
			public event Action<SourceCoordinates> CaretMoved;
			public event EventHandler<ModeChangedEventArgs> TextChanged;
			public event EventHandler<OutcomeEventArgs> SelectionChanged;
			public ReviewStatus Mode => default(ReviewStatus);
			public string GetLineText(int line) => null;
			public SourceRange Range { get; set; }
			public void ReplaceText(SourceRange range, string text)
			{
			}
			public SourceCoordinates CaretPosition { get; set; }
			public string ExtractText(SourceRange range, bool trim = true) => null;
			public int LineCount => 0;
			public int GetLineStart(int line) => 0;
			public int GetVisibleLengthOfLine(int line) => 0;
			public ScanState GetScanState(SourceCoordinates coordinates) => default(ScanState);
			public int GetOffset(SourceCoordinates position) => 0;
			public SourceCoordinates GetCoordinates(int offset) => default(SourceCoordinates);
			public IDisposable BeginScope(string name = null) => null;
			public SourceCoordinates GetSourceCoordinates() => default(SourceCoordinates);
		}

		static string Members(SemanticOutlinePresenter presenter) => string.Join(" ", presenter.PresentedNodes.Single().Children.Single().Children.Select(n => n.InnerNode.Name.PrimaryName + ":" + n.DiffState));

		[Fact]
		public void AnAnswerIsMergedIntoTheQuotedFileByItsOutline()
		{
			var parser = new CSharpLanguageDriver(new DriverInitArgs(null, null)).OutlineParser;
			var outline = WrappedSemanticOutline.Wrap(parser.ComputeSemanticOutline(new LocatedReference(Code, 0), null));
			var ns = outline.TopLevelNodes.AllNodes.Single();
			var type = ns.ChildNodes.AllNodes.Single();
			var quoting = new OutlineSnippetBuilder(outline, null);
			quoting.SetQuoteDetail(ns, QuoteDetail.Expanded);
			quoting.SetQuoteDetail(type, QuoteDetail.Expanded);
			quoting.SetQuoteDetail(type.ChildNodes.AllNodes.Last(), QuoteDetail.Whole);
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
			// The outline pane shows the merge against the file: D is new, A and B stay.
			var pane = new SemanticOutlinePresenter(new Editor(), null, null, null);
			pane.LoadOutline((IOutlineSnapshot)parser.ComputeSemanticOutline(new LocatedReference(Code, 0), null), null, 0);
			using (pane.BeginSession(differ, null))
			{
				pane.LoadOutline((IOutlineSnapshot)parser.ComputeSemanticOutline(new LocatedReference(differ.Modified.Text, 1), null), null, 0);
				// The pane takes results only for the text version that its outline was computed from.
				Assert.Null(pane.GetOutlineIfCurrent(0));
				Assert.NotNull(pane.GetOutlineIfCurrent(1));
				Assert.Equal("A:Normal B:Normal D:New", Members(pane));
			}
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
