using System;
using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class DebugRequestAndPatchTests
	{
		[Fact]
		public void DebugRequestParsesModeStepsBreakpointsTriggersAndSubroutines()
		{
			// The request comes wrapped in one more object, with comments.
			var request = DebugRequest.Parse(@"{ ""request"": {
	""mode"": ""step"", // a step
	""stepParameters"": { ""granularity"": ""instruction"", ""stepMode"": ""single"", ""endCondition"": ""return"", ""file"": ""main.c"", ""line"": 12 },
	""breakpoints"": [ { ""id"": ""b1"", ""mode"": ""trace"", ""file"": ""main.c"", ""line"": 7, ""subroutineId"": ""s1"", ""isInitiallyEnabled"": false } ],
	""subroutineTriggers"": [
		{ ""id"": ""t1"", ""mode"": ""SourceRange"", ""sourceFile"": ""main.c"", ""lineRange"": ""10-20"", ""subroutineId"": ""s1"", ""frameFilter"": ""visible"" },
		{ ""id"": ""t2"", ""mode"": ""AddressRange"", ""addressRange"": ""0x1000..0x2000"" },
		{ ""id"": ""t3"", ""mode"": ""FunctionName"", ""functionName"": ""add"" } ],
	""subroutines"": [ { ""id"": ""s1"", ""steps"": [
		{ ""step"": ""RecordExpression"", ""expression"": ""sum"", ""recursionDepth"": 2 },
		{ ""step"": ""StopIf"", ""expression"": ""sum > 4"", ""message"": ""big"" },
		{ ""step"": ""readMemory"", ""addressExpression"": ""&sum"", ""sizeExpression"": ""4"", ""elementType"": ""unsignedInt"" } ] } ]
} }");

			Assert.Equal(DebugRequest.RequestMode.Step, request.Mode);
			var step = request.StepParameters.Value;
			Assert.Equal((DebugRequest.StepParameters2.Granularity2.Instruction, DebugRequest.StepParameters2.StepMode2.Single, DebugRequest.StepParameters2.EndCondition2.Return, "main.c", 12), (step.Granularity, step.StepMode, step.EndCondition, step.File, step.Line));
			var breakpoint = request.Breakpoints["b1"];
			Assert.Equal((DebugRequest.Breakpoint.BreakpointMode.Trace, 7, "s1", false), (breakpoint.Mode, breakpoint.Line, breakpoint.SubroutineId, breakpoint.IsEnabled));

			var sourceRange = request.SubroutineTriggers["t1"];
			Assert.Equal(DebugRequest.SubroutineTrigger.FrameFilter2.Visible, sourceRange.FrameFilter);
			Assert.True(sourceRange.Matches("MAIN.c", 10, null, null));
			Assert.True(sourceRange.Matches("main.c", 20, null, null));
			Assert.False(sourceRange.Matches("main.c", 21, null, null));
			Assert.True(request.SubroutineTriggers["t2"].Matches(null, 0, null, 0x1fff));
			Assert.False(request.SubroutineTriggers["t2"].Matches(null, 0, null, 0x2000));
			Assert.True(request.SubroutineTriggers["t3"].Matches(null, 0, "add (int a, int b)", null));

			var steps = request.Subroutines["s1"].Steps;
			Assert.Equal(new[] { typeof(DebugRequest.DebugStep.RecordExpressionStep), typeof(DebugRequest.DebugStep.StopIfStep), typeof(DebugRequest.DebugStep.ReadMemoryStep) }, steps.Select(s => s.GetType()));
			Assert.Equal(DebugRequest.DebugStep.ReadMemoryStep.ElementType2.UnsignedInt, ((DebugRequest.DebugStep.ReadMemoryStep)steps[2]).ElementType);

			Assert.Null(DebugRequest.Parse("[1]"));
			Assert.Throws<Exception>(() => DebugRequest.Parse(@"{ ""mode"": ""jump"" }"));
			Assert.Throws<Exception>(() => DebugRequest.Parse(@"{ ""mode"": ""run"", ""breakpoints"": [ { ""mode"": ""stop"" } ] }"));
		}

		static readonly string[] File = { "int add(int a, int b)", "{", "    int sum = a + b;", "    return sum;", "}", "", "int main(void)", "{", "    return add(2, 3);", "}" };

		static Snippet Patch(string target, string id, params string[] diff) => new Snippet { Name = target, Lines = diff, MetadataJson = "{ \"id\": \"" + id + "\", \"type\": \"diff\" }" };

		static CoarseTextEdit[] Apply(out RejectedEdit[] rejected, out PatchBuilder builder, params Snippet[] patches)
		{
			var target = new Snippet { Name = "main.c", Lines = File, Source = new ParseRequest(new DocumentPath("/src/main.c"), null, "main.c", null, File, true, 0) };
			builder = new PatchBuilder();
			new DiffApplier(new[] { target }, null).ApplyEdits(0, patches, builder, out rejected);
			return builder.Files.SelectMany(f => f.Edits).ToArray();
		}

		static string Describe(CoarseTextEdit edit) => edit.File + " " + edit.Start + ".." + edit.Limit + " [" + string.Join("|", edit.NewLines) + "]";

		[Fact]
		public void DiffApplierTurnsHunksIntoLineEditsAndRejectsWhatItCannotPlace()
		{
			var edits = Apply(out var rejected, out _, Patch("main.c", "e1", "@@ add", " {", "-    int sum = a + b;", "-    return sum;", "+    return a + b;", " }", "@@ main", " {", "+    puts(\"x\");", "     return add(2, 3);"));
			Assert.Empty(rejected);
			Assert.Equal(new[] { "/src/main.c 2..4 [    return a + b;]", "/src/main.c 8..8 [    puts(\"x\");]" }, edits.Select(Describe));

			// A hunk found only when leading whitespace is ignored: its added lines take the file's indentation.
			edits = Apply(out rejected, out _, Patch("main.c", "e2", "@@", " int sum = a + b;", "-return sum;", "+return sum * 2;"));
			Assert.Empty(rejected);
			Assert.Equal("/src/main.c 3..4 [    return sum * 2;]", Describe(edits.Single()));

			// Lines that are not in the file, or fit twice, reject the edit; a patch for an unknown file is reported on the patch.
			edits = Apply(out rejected, out var builder, Patch("main.c", "e3", "@@", "-    return 0;"), Patch("other.c", "e4", "@@", "+x"));
			Assert.Empty(edits);
			Assert.StartsWith("Unnamed hunk could not be mapped", rejected.Single(r => r.EditID == "e3").Reason);
			Assert.Contains("'other.c'", builder.PendingEdits.Single().Content);
			Apply(out rejected, out _, Patch("main.c", "e5", "@@ twice", " {", "+x"));
			Assert.Contains("ambiguous", rejected.Single().Reason);
		}

		[Fact]
		public void AnnotatedDocumentLinksCodeAndRecordingReferencesAndAlignsTables()
		{
			var document = new AnnotatedDocument("See [add](code://src/main.c/5) and [the sum](recording://events/3/expressions/2) or [event 4](recording://events/4).\n| a | bb |\n|---|---|\n| ccc | d |\n[not a link");

			Assert.Equal("See add and the sum or event 4.", document.Lines[0].Text);
			var references = document.Lines[0].Chunks.Where(c => c.Reference != null).Select(c => c.Reference).ToArray();
			var code = Assert.IsType<AnnotatedDocument.SourceReference.SourceLocationReference>(references[0]);
			Assert.Equal(("src/main.c", 5), (code.FilePath, code.LineNumber));
			var expression = Assert.IsType<AnnotatedDocument.SourceReference.ExpressionReference>(references[1]);
			Assert.Equal((3, 2), (expression.EventId, expression.ExpressionId));
			Assert.Equal(4, Assert.IsType<AnnotatedDocument.SourceReference.EventReference>(references[2]).EventId);
			Assert.True(document.HasReferences);

			Assert.Equal(new[] { "| a   | bb |", "|-----+----|", "| ccc | d  |", "[not a link" }, document.Lines.Skip(1).Select(l => l.Text));
			Assert.False(AnnotatedDocument.FromText("See [add](code://src/main.c/5)").HasReferences);
		}
	}
}
