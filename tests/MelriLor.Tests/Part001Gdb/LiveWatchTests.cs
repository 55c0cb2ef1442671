using System;
using System.Threading;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;
using Xunit;

namespace MelriLor.Tests.Part001Gdb
{
	public class LiveWatchTests : IDisposable
	{
		readonly GdbTarget target = new GdbTarget();

		public void Dispose() => target.Dispose();

		[Fact]
		public void AGlobalIsReadAtEachStopAndWhileTheProgramRuns()
		{
			GdbSession session = target.Start("0 run");
			target.NextStop();
			TargetSource source = session.SessionWrapper.GetTargetSource();
			DebugSession live = DebugSession.Create(source, ((LiveMemoryManager)source.GetLiveMemory()).GetMemoryManager());
			ILiveWatchNode counter = ExpressionEngineExtensions.CreateLiveWatchNode(live.GetSymbolStore().TryEvaluate(new PinnedVariableExpression("counter", null)) ?? live.Engine.Evaluate(new PinnedVariableExpression("counter", null)), live, default, 10);
			Assert.Equal("0", counter.UpdateState(default).Value);

			session.CreateBreakpoint(new BreakpointSpec.Source(new RawSourceLocation(new RawSourceFilePath(target.Source), target.Line("DONE")), target.Source));
			session.Continue();
			target.NextStop();
			Assert.Equal("5", counter.UpdateState(default).Value);

			session.Continue();
			Thread.Sleep(1000);
			Assert.False(session.SessionWrapper.GetProcess().IsStopped());
			Assert.True(int.Parse(counter.UpdateState(default).Value) > 5);
		}
	}
}
