using System;
using System.Linq;
using VisualGDBExpressions;
using VisualGDBExtensibility;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using Xunit;

namespace MelriLor.Tests.Part001Gdb
{
	public class GdbSessionTests : IDisposable
	{
		readonly GdbTarget target = new GdbTarget();

		public void Dispose() => target.Dispose();

		[Fact]
		public void StartStopsAtEntryThenHitsSourceBreakpointWithThreadAndStack()
		{
			GdbSession session = target.Start();
			Assert.Equal(SessionActivationResult.StoppedAtEntryPoint, session.ActivationEvent);
			Assert.IsType<GdbStopReason.EntryPoint>(target.NextStop().Reason);

			GdbBreakpoint breakpoint = session.CreateBreakpoint(new BreakpointSpec.Source(new RawSourceLocation(new RawSourceFilePath(target.Source), target.Line("SQUARE")), target.Source));
			breakpoint.SetTag("square");
			session.Continue();
			StopEvent stop = target.NextStop();

			var hit = Assert.IsType<GdbStopReason.Breakpoint>(stop.Reason);
			Assert.Equal("square", hit.Tag);
			Assert.Equal(1, hit.ThreadId);
			Assert.Single(session.GetThreads(null));
			IStackFrame[] frames = session.GetThread(1).GetStackFrames(StackFrameOptions.ArgumentNames | StackFrameOptions.ArgumentValues, 0, 10, null);
			Assert.Equal(new[] { "square", "main" }, frames.Select(f => f.FunctionName).ToArray());
			Assert.Equal(target.Line("SQUARE"), frames[0].FileAndLine.OneBasedLine);
			Assert.Equal("v = 0", frames[0].BuildArgumentsHint(true, true));
			Assert.Equal(target.Line("SQUARE"), ((GdbCodeBreakpoint)breakpoint).GetLocations().Single().GetSourceLocation().OneBasedLine);
		}

		GdbSession StartAt(string marker)
		{
			GdbSession session = target.Start();
			target.NextStop();
			GdbBreakpoint breakpoint = session.CreateBreakpoint(new BreakpointSpec.Source(new RawSourceLocation(new RawSourceFilePath(target.Source), target.Line(marker)), target.Source));
			session.Continue();
			target.NextStop();
			breakpoint.Delete();
			return session;
		}

		string Evaluate(GdbSession session, string expression)
		{
			return session.CreateExpressionContext(session.GetThread(1).GetStackFrames(StackFrameOptions.None, 0, 1, null)[0]).CreateExpression(expression, 10, null, null).Value.ToString();
		}

		[Fact]
		public void SteppingConditionsHitCountsAndDataBreakpoints()
		{
			GdbSession session = StartAt("CALL");
			session.Step(StepKind.Into, 1);
			target.NextStop();
			Assert.Equal("square", session.GetThread(1).GetStackFrames(StackFrameOptions.None, 0, 1, null)[0].FunctionName);
			session.Step(StepKind.Out, 1);
			target.NextStop();
			session.Step(StepKind.Over, 1);
			target.NextStop();
			Assert.Equal(target.Line("FOR"), session.GetThread(1).GetStackFrames(StackFrameOptions.None, 0, 1, null)[0].FileAndLine.OneBasedLine);

			var loop = (GdbCodeBreakpoint)session.CreateBreakpoint(new BreakpointSpec.Source(new RawSourceLocation(new RawSourceFilePath(target.Source), target.Line("LOOP")), target.Source));
			loop.SetCondition("i == 3", false);
			session.Continue();
			Assert.IsType<GdbStopReason.Breakpoint>(target.NextStop().Reason);
			Assert.Equal("3", Evaluate(session, "i"));
			Assert.Equal(1, loop.GetHitCount());
			loop.SetHitCount(10);
			Assert.Equal(10, loop.GetHitCount());

			loop.SetEnabled(false);
			GdbBreakpoint watch = session.CreateBreakpoint(new BreakpointSpec.Watch("counter"));
			watch.SetTag("counter");
			session.Continue();
			Assert.Equal("counter", Assert.IsType<GdbStopReason.Breakpoint>(target.NextStop().Reason).Tag);
			Assert.Equal("4", Evaluate(session, "counter"));
		}

		[Fact]
		public void ExpressionsLocalsChildrenAndConvenienceVariables()
		{
			GdbSession session = StartAt("DONE");
			IStackFrame frame = session.GetThread(1).GetStackFrames(StackFrameOptions.None, 0, 1, null)[0];
			Assert.Contains(frame.GetLocals(), l => l.ShortName == "total" && l.Value.ToString() == "30");

			ExpressionEvaluatorStateProvider context = session.CreateExpressionContext(frame);
			IExpression origin = context.CreateExpression("origin", 10, null, null);
			Assert.IsType<ExpressionValue.Composite>(origin.Value);
			Assert.Equal(3, origin.Children.QueryChildrenCount(out _));
			ExpressionChildRange children = origin.Children.QueryChildren(0, 3);
			Assert.Equal(new[] { "x", "y", "name" }, children.Children.Select(c => c.ShortName).ToArray());
			Assert.Equal("(origin).y", children.Children[1].TryGetFullName());
			Assert.Equal(4UL, ((ExpressionValue.Integral)children.Children[1].Value).Value);
			Assert.Equal("origin", children.Children[2].GetRawStringValue(children.Children[2].Value));
			Assert.True(children.Children[0].TrySetValue("42", out _));
			Assert.Equal("42", Evaluate(session, "origin.x"));
			Assert.Null(context.CreateExpression("no_such_variable", 10, null, null));

			context.SetConvenienceVariable("$limit", "17");
			Assert.Contains("$limit = 17", context.ListConvenienceVariables(16));
		}

		[Fact]
		public void MemoryIsReadAndWrittenAndInstructionsCarryTheirSymbol()
		{
			GdbSession session = StartAt("SQUARE");
			GdbProcess process = session.SessionWrapper.GetProcess();
			Assert.True(process.TryEvaluateULong("&message", out ulong address, -1, -1));
			Assert.Equal("hello", System.Text.Encoding.ASCII.GetString(process.ReadMemory(address, 5, out uint error)));
			Assert.Equal(0U, error);
			Assert.True(process.WriteMemory(address, System.Text.Encoding.ASCII.GetBytes("J"), 1));
			Assert.Equal("74 'J'", Evaluate(session, "message[0]"));

			Assert.True(process.TryEvaluateULong("$pc", out ulong pc, 1, 0));
			Assert.Equal("square", process.GetSymbolAtAddress(pc, out ulong offset));
			Assert.True(offset > 0);
			Assert.True(process.GetSymbolSize("square", false) > (int)offset);
			Assert.Equal(16, process.GetSymbolSize("message", false));
			Assert.Equal(target.Line("SQUARE"), process.GetFileAndLine(pc).Line);
			GdbProcess.ReconstructedFrame[] instructions = process.ReconstructStackFrames(pc, 3);
			Assert.Equal(3, instructions.Length);
			Assert.Equal(pc, instructions[0].StackPointer);
			Assert.True(instructions[1].StackPointer > pc);
		}

		/// <summary>
		/// The instructions before the stop and their annotation, as GdbDebugSession asks
		/// DisassemblyReader for them with the session's process.
		/// </summary>
		[Fact]
		public void TheInstructionsBeforeTheStopAreAnnotatedWithTheirSymbolAndLines()
		{
			GdbSession session = StartAt("SQUARE");
			GdbProcess process = session.SessionWrapper.GetProcess();
			Assert.True(process.TryEvaluateULong("$pc", out ulong pc, 1, 0));
			InstructionWindow before = DisassemblyReader.GetInstructionWindow(process, pc, StackTraceExtractionMode.CheckLargeAlignedStackFrames, 10);
			Assert.NotEmpty(before.Lines);
			Assert.All(before.Lines, l => Assert.True(l.Address < pc));
			AnnotatedLine[] annotated = DisassemblyReader.AnnotateSourceLocations(process, before.Lines, SourceMappingOptions.ClosestSymbol | SourceMappingOptions.DebugSymbols, file => new DocumentPath(session.MapToHostPath(file), null, null));
			Assert.All(annotated, a => Assert.Equal("square", a.FunctionName));
			Assert.Equal(0UL, annotated[0].OffsetInFunction);
			Assert.Contains(annotated, a => a.CodeLocation.File.FullPath == target.Source);
		}

		/// <summary>
		/// Display values as GdbDebugSession builds them from the session's expressions.
		/// </summary>
		[Fact]
		public void ExpressionNodesShowAStringAsTextAPointerInHexAsBytesAndAStructAsExpandable()
		{
			GdbSession session = StartAt("SQUARE");
			ExpressionEvaluatorStateProvider context = session.CreateExpressionContext(session.GetThread(1).GetStackFrames(StackFrameOptions.None, 0, 1, null)[0]);
			IGeneralFormattableData message = ExpressionNode.Build(context.CreateExpression("message", 10, null, null), context, null).Value;
			Assert.Equal("hello", Assert.IsType<ExpressionNode.TextViewDetail>(message.AvailableDetails[0]).Load(null));

			IGeneralFormattableData pointer = ExpressionNode.Build(context.CreateExpression("&counter", 10, null, null), context, null).Value;
			Assert.IsType<ExpressionNode.BytesViewDetail>(Assert.Single(pointer.AvailableDetails));
			Assert.Matches("^0x[0-9a-f]+ <counter>$", pointer.Format(new PortableValueFormattingOptions { PrimaryRadix = 10 }));

			IGeneralFormattableData origin = ExpressionNode.Build(context.CreateExpression("origin", 10, null, null), context, null).Value;
			Assert.Equal(FormattableKnownValueFlags.Expandable | FormattableKnownValueFlags.HasChildren, origin.Flags & (FormattableKnownValueFlags.Expandable | FormattableKnownValueFlags.HasChildren));
			Assert.Empty(origin.AvailableDetails);
		}

		[Fact]
		public void BreakpointsAreSetWhileTheProgramRunsAndInterruptStopsIt()
		{
			GdbSession session = target.Start("0 run");
			target.NextStop();
			session.Continue();
			System.Threading.Thread.Sleep(300);
			GdbProcess process = session.SessionWrapper.GetProcess();
			GdbBreakpoint run;
			using (process.BeginBreakpointUpdate(false))
				run = session.CreateBreakpoint(new BreakpointSpec.Source(new RawSourceLocation(new RawSourceFilePath(target.Source), target.Line("RUN")), target.Source));
			Assert.IsType<GdbStopReason.Breakpoint>(target.NextStop().Reason);
			run.Delete();
			session.Continue();
			System.Threading.Thread.Sleep(300);
			session.Interrupt();
			var signal = Assert.IsType<GdbStopReason.Signal>(target.NextStop().Reason);
			Assert.Equal("SIGINT", signal.Name);
			Assert.False(signal.IsFatal);
			Assert.True(session.SessionWrapper.GetProcess().IsStopped());
		}

		[Fact]
		public void ProgramExitCodeIsReported()
		{
			GdbSession session = target.Start("7", entryPoint: null);
			Assert.Equal(SessionActivationResult.Running, session.ActivationEvent);
			var exited = Assert.IsType<GdbStopReason.Exited>(target.NextStop().Reason);
			Assert.Equal(7, exited.ExitCode);
		}

		[Fact]
		public void WithNoEntryStopTheProgramRunsToItsEnd()
		{
			GdbSession session = target.Start("7", startMode: DebugSessionStartMode.StartWithNoEntryStop);
			Assert.Equal(SessionActivationResult.Running, session.ActivationEvent);
			Assert.IsType<GdbStopReason.Exited>(target.NextStop().Reason);
		}

		[Fact]
		public void WrongGdbPathFailsWithTheReasonInTheLog()
		{
			GdbSession session = target.Start(null, "/nonexistent/gdb");
			Assert.Equal(GdbSessionState.Failed, session.GetState());
			Assert.Null(session.SessionWrapper.GetProcess());
			Assert.Contains(session.SessionWrapper.GetLog().Lines, l => l.Contains("/nonexistent/gdb"));
		}
	}
}
