using System;
using System.Linq;
using VisualGDBExpressions;
using VisualGDBExtensibility;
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

		[Fact]
		public void ProgramExitCodeIsReported()
		{
			GdbSession session = target.Start("7");
			target.NextStop();
			session.Continue();
			var exited = Assert.IsType<GdbStopReason.Exited>(target.NextStop().Reason);
			Assert.Equal(7, exited.ExitCode);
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
