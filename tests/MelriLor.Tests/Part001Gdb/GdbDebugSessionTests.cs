using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using MelriLor.Tests.Part001;
using VisualGDBExpressions;
using VisualGDBExtensibility;
using VisualGDBExtensibility.LiveWatch;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using Xunit;

namespace MelriLor.Tests.Part001Gdb
{
	/// <summary>
	/// program.c built by a project of the stand-in shell and debugged through the project's
	/// CreateDebugSession, as the IDE starts a session.
	/// </summary>
	sealed class DebuggedProject : IDisposable
	{
		readonly ShellFixture fixture = new ShellFixture();
		readonly BlockingCollection<SessionControllerEvent> events = new BlockingCollection<SessionControllerEvent>();
		public readonly string Source;
		public readonly GdbDebugSession Session;

		public DebuggedProject([CallerFilePath] string thisFile = null)
		{
			VisualGDBProject project = fixture.OpenProject();
			Source = Path.Combine(fixture.ProjectDirectory, "main.c");
			File.Copy(Path.Combine(Path.GetDirectoryName(thisFile), "program.c"), Source, true);
			Assert.Equal(true, project.Build(false));
			Session = (GdbDebugSession)project.CreateDebugSession(null, DebugSessionStartMode.Unknown);
			Session.StateChanged += (s, e) => events.Add(e);
		}

		public int Line(string marker) => Array.FindIndex(File.ReadAllLines(Source), l => l.Contains("/* " + marker + " */")) + 1;

		public SessionControllerEvent NextEvent()
		{
			SessionControllerEvent e;
			do
				Assert.True(events.TryTake(out e, 20000), "the session did not stop");
			while (e is SessionControllerEvent.Resumed || e is SessionControllerEvent.BreakpointsBound);
			return e;
		}

		public IStopState NextStop()
		{
			Assert.IsType<SessionControllerEvent.Stopped>(NextEvent());
			return Session.GetStopState(null);
		}

		public IDebuggerBreakpoint Break(PortableBreakpointRequest request, BasicBreakpointConfiguration configuration = default)
		{
			using (IBreakpointHandler handler = Session.CreateBreakpointHandler(null))
			{
				IDebuggerBreakpoint breakpoint = handler.CreateBreakpoint(request, configuration, null);
				handler.UpdateBreakpoint(breakpoint, configuration);
				return breakpoint;
			}
		}

		public PortableBreakpointRequest At(string marker) => new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath(Source), Line(marker)) };

		public IDebuggerBreakpoint StartBreakpoint;

		public IStopState StartAt(string marker)
		{
			Assert.Equal(SessionActivationResult.StoppedAtEntryPoint, Session.StartSession());
			IStopState entry = NextStop();
			Assert.IsAssignableFrom<IEntryPointStop>(entry.Stop.Source);
			StartBreakpoint = Break(At(marker));
			entry.ExecuteCommand(VisualGDBExtensibility.ExecutionCommand.Continue, entry.Thread);
			return NextStop();
		}

		public void Dispose()
		{
			Session.Dispose();
			fixture.Dispose();
		}
	}

	/// <summary>
	/// The project that creates the session comes from the plug-in's start, which docks tool
	/// windows with WPF's Dock: those tests need WPF.
	/// </summary>
	[Collection("Part001 shell")]
	public class GdbDebugSessionTests
	{
		static string Text(IExpressionValue value) => value.Value.Format(new PortableValueFormattingOptions { PrimaryRadix = 10 });

		[Fact]
		[Trait("Needs", "WPF")]
		public void AProjectsSessionHitsASourceBreakpointWithItsThreadAndStack()
		{
			using (var target = new DebuggedProject())
			{
				IStopState stop = target.StartAt("SQUARE");
				var hit = Assert.IsType<StopDescription.BreakpointHit>(stop.Stop);
				Assert.Equal(target.Line("SQUARE"), ((IFileLocation)hit.BoundBreakpoint.Location).Location.OneBasedLine);
				Assert.Same(stop.Thread, Assert.Single(stop.GetThreads(null)));
				StackFrameInfo[] frames = stop.CreateStackTrace(null, stop.Thread, new StackTraceOptions { FrameOptions = StackFrameOptions.ArgumentNames | StackFrameOptions.ArgumentValues }).Fetch(10);
				Assert.Equal(new[] { "square", "main" }, frames.Select(f => f.Function).ToArray());
				Assert.Equal("v = 0", frames[0].Arguments);
			}
		}

		[Fact]
		[Trait("Needs", "WPF")]
		public void SteppingConditionsHitCountsAndDataBreakpoints()
		{
			using (var target = new DebuggedProject())
			{
				IStopState stop = target.StartAt("CALL");
				stop.ExecuteCommand(VisualGDBExtensibility.ExecutionCommand.StepInto, stop.Thread);
				stop = target.NextStop();
				Assert.Equal("square", stop.Frame.Function);
				stop.ExecuteCommand(VisualGDBExtensibility.ExecutionCommand.StepOut, stop.Thread);
				stop = target.NextStop();
				stop.ExecuteCommand(VisualGDBExtensibility.ExecutionCommand.StepOver, stop.Thread);
				stop = target.NextStop();
				Assert.Equal(target.Line("FOR"), ((IFileLocation)stop.Frame.Location).Location.OneBasedLine);

				using (IBreakpointHandler handler = target.Session.CreateBreakpointHandler(null))
					handler.RemoveBreakpoint(target.StartBreakpoint);
				IDebuggerBreakpoint loop = target.Break(target.At("LOOP"), new BasicBreakpointConfiguration { Condition = new BasicBreakpointConfiguration.BreakpointCondition("i == 3", false) });
				stop.ExecuteCommand(VisualGDBExtensibility.ExecutionCommand.Continue, stop.Thread);
				stop = target.NextStop();
				Assert.Same(loop, Assert.IsType<StopDescription.BreakpointHit>(stop.Stop).Breakpoint);
				Assert.Equal("3", Text(stop.ExpressionEvaluator.EvaluateWatches(stop.Frame.Handle, new VariableRequest.Watches { Requests = new[] { new WatchExpressionRequest("i") } }, null)[0]));
				Assert.Equal(1, loop.HitCount);

				target.Break(new PortableBreakpointRequest.Data { Expression = "counter" }, new BasicBreakpointConfiguration { IsDisabled = false });
				using (IBreakpointHandler handler = target.Session.CreateBreakpointHandler(null))
					handler.RemoveBreakpoint(loop);
				stop.ExecuteCommand(VisualGDBExtensibility.ExecutionCommand.Continue, stop.Thread);
				stop = target.NextStop();
				Assert.IsType<StopDescription.BreakpointHit>(stop.Stop);
				Assert.Equal("4", Text(stop.ExpressionEvaluator.EvaluateWatches(stop.Frame.Handle, new VariableRequest.Watches { Requests = new[] { new WatchExpressionRequest("counter") } }, null)[0]));
			}
		}

		[Fact]
		[Trait("Needs", "WPF")]
		public void LocalsStructChildrenAndConvenienceVariables()
		{
			using (var target = new DebuggedProject())
			{
				IStopState stop = target.StartAt("DONE");
				IExpressionEvaluator evaluator = stop.ExpressionEvaluator;
				Assert.Contains(evaluator.EvaluateWatches(stop.Frame.Handle, new VariableRequest.Locals(), null), l => l.Name == "total" && Text(l) == "30");

				IExpressionValue origin = evaluator.CreateExpression(null, stop.Frame.Handle, "origin", ExpressionOptions.None);
				Assert.True((origin.Value.Flags & FormattableKnownValueFlags.Expandable) != 0);
				Assert.Equal("struct point", evaluator.GetTypeName(origin.Expression, null));
				IExpressionValue[] children = evaluator.CreateChildEnumerator(origin.Expression).NextChildren(null);
				Assert.Equal(new[] { "x", "y", "name" }, children.Select(c => c.Name).ToArray());
				Assert.Contains("origin", Text(children[2]));
				evaluator.SetExpressionValue(children[0].Expression, "11", null);
				Assert.Equal("22", Text(evaluator.CreateExpression(null, stop.Frame.Handle, "origin.x * 2", ExpressionOptions.None)));

				Assert.Equal("17", Text(evaluator.CreateExpression(null, stop.Frame.Handle, "$limit = 17", ExpressionOptions.None)));
				ConvenienceVariableList variables = evaluator.ListVariables(stop.Frame.Handle, null, null);
				ConvenienceVariableList.Entry limit = variables.Variables.Single(v => v.Variable.Expression == "$limit");
				Assert.True(evaluator.SetConvenienceVariable(limit.Variable, "18", null));
				Assert.Equal("18", Text(evaluator.CreateExpression(null, stop.Frame.Handle, "$limit", ExpressionOptions.None)));
			}
		}

		[Fact]
		[Trait("Needs", "WPF")]
		public void MemoryAndTheDisassemblyAroundTheStopWithSymbolsAndLines()
		{
			using (var target = new DebuggedProject())
			{
				IStopState stop = target.StartAt("SQUARE");
				var message = new LocationRequest.ByExpression { Expression = "message" };
				Assert.Equal("hello", System.Text.Encoding.ASCII.GetString(stop.ReadMemory(message, 5, null, null).Data));
				Assert.Equal(1, stop.WriteMemory(message, new[] { (byte)'J' }, null, out _, null));
				Assert.Equal((byte)'J', stop.ReadMemory(message, 1, null, null).Data[0]);

				ulong pc = stop.Frame.Location.Address.Value;
				InstructionWindow before = stop.DisassembleRange(new DisassemblyRequest { Location = new LocationRequest.ByAddress { Address = pc }, Mode = StackTraceExtractionMode.CheckLargeAlignedStackFrames, Count = 10 });
				Assert.NotEmpty(before.Lines);
				Assert.All(before.Lines, l => Assert.True(l.Address < pc));
				AnnotatedLine[] annotated = stop.MapSourceFiles(before.Lines, SourceMappingOptions.ClosestSymbol | SourceMappingOptions.DebugSymbols);
				Assert.All(annotated, a => Assert.Equal("square", a.FunctionName));
				Assert.Equal(0UL, annotated[0].OffsetInFunction);
				Assert.Contains(annotated, a => a.CodeLocation.File.FullPath == target.Source);
				// The disassembly view reads the stop: the instructions from the stop on, with their function.
				var disassembly = new DisassemblyDocument(null, (IAsyncTaskSource)stop, null, new SynchronousDispatcher(null), null);
				disassembly.UpdateView(new MemoryLocationRequest.AddressSource(new AddressLocation(pc)), true);
				var shown = disassembly.Presenter.EnumerateRange(null, 0, 1, false).Take(2).ToArray();
				disassembly.ApplyViewUpdate(new EditorLayoutPassSummary(shown, 2, false));
				disassembly.ApplyViewUpdate(new EditorLayoutPassSummary(shown, 2, false));
				Assert.Equal("0x" + pc.ToString("X8"), shown[0].Text);
				Assert.StartsWith("square+", DisassemblyView.GetInstructionInfo(shown[1]).Details.Value.Text);
				LocationInfo info = stop.ExpressionEvaluator.GetExpressionInfo(new LocationRequest.ByAddress { Address = pc }, LocationInfoFlags.Symbol | LocationInfoFlags.SymbolSize, null);
				Assert.Equal("square", info.Symbol);
				Assert.True(info.SymbolSize > (int)info.SymbolOffset.Value);
			}
		}

		[Fact]
		[Trait("Needs", "WPF")]
		public void TheExitAndItsCodeAreReportedWithTheGdbLog()
		{
			using (var target = new DebuggedProject())
			{
				IStopState entry = target.StartAt("DONE");
				entry.ExecuteCommand(VisualGDBExtensibility.ExecutionCommand.Continue, entry.Thread);
				Assert.IsType<SessionControllerEvent.ProcessExited>(target.NextEvent());
				target.Session.RefreshState();
				var error = Assert.IsType<DebugSessionException>(target.Session.CreateErrorInfo(null));
				Assert.True(error.ExitedUnexpectedly);
				Assert.Contains("exit-code=\"03\"", File.ReadAllText(Assert.Single(error.AttachedFiles)));
			}
		}

		[Fact]
		public void AGdbThatDoesNotStartIsReportedWithItsLog()
		{
			var session = new GdbSession(new GdbDebugEngine { GdbPath = "/nonexistent/gdb", Executable = "/bin/true" });
			session.Start();
			var error = new DebugSessionException(new Exception("Failed to start the GDB session"), session.SessionWrapper.GetLog().CreateReport(null), true);
			Assert.Equal("Debug Session Failed", error.Title);
			Assert.Contains("/nonexistent/gdb", File.ReadAllText(Assert.Single(error.AttachedFiles)));
		}
	}

	public class LiveWatchSessionTests : IDisposable
	{
		readonly GdbTarget target = new GdbTarget();

		public void Dispose() => target.Dispose();

		[Fact]
		public void AWatchedGlobalIsPolledAtStopsAndWhileTheProgramRuns()
		{
			GdbSession session = target.Start("0 run");
			target.NextStop();
			var dispatcher = new Dispatcher();
			using (var live = new LiveWatchSession(dispatcher, new VisualGDBExtensibility.LiveWatch.TaskScheduler(dispatcher), new SettingsProvider(), null))
			{
				live.Initialize(session.SessionWrapper);
				var counter = (LiveWatchViewModel)live.EvaluateExpression(new WatchExpressionRequest("counter"), VariableFlags.None);
				counter.RequestedFields = TreeItemRequestedFields.ItemVisible;
				Assert.True(SpinWait.SpinUntil(() => counter.StringValue == "0", 10000), counter.StringValue);

				session.CreateBreakpoint(new BreakpointSpec.Source(new RawSourceLocation(new RawSourceFilePath(target.Source), target.Line("DONE")), target.Source));
				session.Continue();
				target.NextStop();
				Assert.True(SpinWait.SpinUntil(() => counter.StringValue == "5", 10000), counter.StringValue);

				session.Continue();
				Assert.True(SpinWait.SpinUntil(() => int.TryParse(counter.StringValue, out int value) && value > 5, 10000), counter.StringValue);
			}
		}
	}
}
