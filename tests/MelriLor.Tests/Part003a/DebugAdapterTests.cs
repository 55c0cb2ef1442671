using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class DebugAdapterTests : IDisposable
	{
		const string Source = @"#include <stdio.h>

int add(int a, int b)
{
	int sum = a + b;
	return sum;
}

int main(void)
{
	printf(""%d\n"", add(2, 3));
	return 0;
}
";
		readonly NativeBuild build = new NativeBuild();

		public void Dispose() => build.Dispose();

		/// <summary>
		/// The adapter's standard input and output as one stream.
		/// </summary>
		class AdapterStream : Stream
		{
			readonly Process _Process;

			public AdapterStream(Process process) => _Process = process;

			public override bool CanRead => true;
			public override bool CanSeek => false;
			public override bool CanWrite => true;
			public override long Length => throw new NotSupportedException();
			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
			public override int Read(byte[] buffer, int offset, int count) => _Process.StandardOutput.BaseStream.Read(buffer, offset, count);
			public override void Write(byte[] buffer, int offset, int count) => _Process.StandardInput.BaseStream.Write(buffer, offset, count);
			public override void Flush() => _Process.StandardInput.BaseStream.Flush();
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					_Process.StandardInput.Close();
					if (!_Process.WaitForExit(10000))
						_Process.Kill();
					_Process.Dispose();
				}
				base.Dispose(disposing);
			}
		}

		[Fact]
		public void DebugAdapterClientStopsAtABreakpointShowsTheStackEvaluatesStepsAndTerminates()
		{
			string source = build.Write("prog.c", Source);
			string program = build.Build("prog", "-g -O0 prog.c");
			var adapter = Process.Start(new ProcessStartInfo("lldb-vscode-14") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });

			using (var client = new DebugAdapterClient(new DapTransport(new AdapterStream(adapter))))
			{
				// lldb-vscode sends 'initialized' only after the launch request, so initialize does not wait for it.
				client.Initialize(new RequestArguments.InitializeArguments { AdapterId = "lldb", ClientId = "melrilor", PathFormat = "path" }, false);
				client.Launch(new RequestArguments.LaunchArguments { Program = program, StopOnEntry = false });
				var breakpoints = client.SetBreakpoints(new RequestArguments.SetBreakpointsArguments
				{
					Source = new RequestArguments.SetBreakpointsArguments.SourceInfo { Path = source, Name = "prog.c" },
					Breakpoints = new[] { new RequestArguments.SetBreakpointsArguments.SourceBreakpoint { Line = 5 } },
				});
				Assert.True(breakpoints.Breakpoints.Single().Verified);

				// The first resume is configurationDone: the program runs to the breakpoint.
				var stop = Assert.IsType<DebugEvent.StoppedEvent>(client.Resume());
				Assert.Equal("breakpoint", stop.Reason);
				int thread = stop.ThreadId.Value;
				Assert.Contains(client.GetThreads(), t => t.Id == thread);

				var frames = client.GetStackTrace(new RequestArguments.StackTraceArguments { ThreadId = thread }).Frames;
				Assert.Equal(new[] { "add", "main" }, frames.Take(2).Select(f => f.Name));
				Assert.Equal(5, frames[0].Line);
				Assert.Equal(source, frames[0].Source.Path);
				Assert.Equal("5", client.EvaluateInRepl("a + b", frames[0].Id));
				var locals = client.GetScopes(new RequestArguments.ScopesArguments { FrameId = frames[0].Id }).Scopes.First(s => s.Name == "Locals");
				Assert.Contains(client.GetVariables(new RequestArguments.VariablesArguments { VariablesReference = locals.VariablesReference }).Variables, v => v.Name == "sum");

				stop = Assert.IsType<DebugEvent.StoppedEvent>(client.Resume(new ExecutionCommand.StepCommand { ThreadId = thread, Kind = ExecutionCommand.StepKind.Over }));
				Assert.Equal("step", stop.Reason);
				Assert.Equal(6, client.GetTopFrameLine(thread));
				Assert.Equal("5", client.EvaluateInRepl("sum", client.GetTopFrameId(thread)));

				client.Disconnect(new RequestArguments.DisconnectArguments { TerminateDebuggee = true });
				// The adapter reports 'terminated' before its reply and 'exited' after it.
				Assert.Contains(client.LastEvent.EventName, new[] { "terminated", "exited" });
			}
		}
	}
}
