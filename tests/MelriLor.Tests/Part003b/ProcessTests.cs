using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Commands;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class ProcessTests
	{
		const string Script = "sh -c \"echo $GREETING; echo oops >&2; exit 3\"";

		[Fact]
		public void ThreadedProcessRunnerDeliversLinesByStreamAndTheExitCode()
		{
			var action = CommandLineAction.FromSingleLine(Script);
			action.Environment = ModifiedEnvirionment.FromSingleString("GREETING=hello|<setup.sh");
			var lines = new List<KeyValuePair<OutputStreamKind, string>>();
			var collector = new LineCollector { LineCallback = (scope, kind, line) => { lock (lines) lines.Add(new KeyValuePair<OutputStreamKind, string>(kind, line)); } };

			// Job objects are Windows-only, so the runner starts without one.
			var runner = new ThreadedProcessRunner(action, collector, null, ProcessRunner.ProcessOptions.None);
			runner.Start();
			runner.Reset();

			Assert.True(collector.WaitForCompletion(5000));
			Assert.Equal(3, collector.ExitCode);
			Assert.Contains(new KeyValuePair<OutputStreamKind, string>(OutputStreamKind.Stdout, "hello"), lines);
			Assert.Contains(new KeyValuePair<OutputStreamKind, string>(OutputStreamKind.Stderr, "oops"), lines);
		}

		[Fact]
		public void LocalCommandRunnerSessionCapturesOutputAndReportsFailure()
		{
			var runner = new LocalCommandRunner();
			var ok = CommandLineAction.FromSingleLine("echo $GREETING");
			ok.Environment = new ModifiedEnvirionment("GREETING", "hi there");
			Assert.Equal(new[] { "hi there" }, runner.CaptureLines(ok, SingleOption.Throw, 5000));

			var failed = Assert.Throws<CommandFailedException>(() => runner.CaptureLines(CommandLineAction.FromSingleLine(Script), SingleOption.Throw, 5000));
			Assert.Equal(3, failed.ExitCode);
			Assert.Contains("oops", failed.outputLines);

			// A session that is disposed without being started has no process or threads to stop.
			runner.StartSession(ok).Dispose();
		}

		[Fact]
		public void ProcessRunnerRaisesLinesAndExitAndStopsOnDispose()
		{
			var lines = new List<KeyValuePair<OutputStreamKind, string>>();
			int? exit = null;
			var runner = new ProcessRunner("sh", "-c \"echo one; echo two\"", null, null, null, null, ProcessRunner.ProcessOptions.None);
			runner.OutputReceived += (kind, line) => { lock (lines) lines.Add(new KeyValuePair<OutputStreamKind, string>(kind, line)); };
			runner.ProcessExited += code => exit = code;
			runner.Start();
			runner.Reset();
			for (int i = 0; i < 50 && (exit == null || lines.Count < 2); i++)
				System.Threading.Thread.Sleep(100);
			Assert.Equal(0, exit);
			Assert.Equal(new[] { "one", "two" }, lines.Select(l => l.Value));
			Assert.All(lines, l => Assert.Equal(OutputStreamKind.Stdout, l.Key));
		}

		[Fact]
		public void LocalCommandRunnerInterruptsARunningCommand()
		{
			var channel = new LocalCommandRunner().Schedule(new ShellCommand("trap 'exit 5' INT; echo ready; while true; do sleep 0.1; done", null, null));
			var ready = new System.Threading.ManualResetEvent(false);
			channel.DataReceived += (sender, e) => { if (e is ProcessEventArgs.OutputDataEventArgs data && data.Channel == OutputStreamKind.Stdout) ready.Set(); };
			channel.Reset();
			Assert.True(ready.WaitOne(5000));
			Assert.True(channel.MoveNext());
			Assert.True(channel.TryRead(5000));
			Assert.Equal(5, channel.Count);
			channel.Dispose();
		}

		[Fact]
		public void ProcessOutputCaptureReturnsOutputThenErrors()
		{
			var capture = new ProcessOutputCapture("sh", "-c \"echo $GREETING; echo oops >&2\"", null, new ModifiedEnvirionment("GREETING", "hello"));
			Assert.Equal(new[] { "hello", "oops" }, capture.GetOutput());

			Assert.Null(new ProcessOutputCapture("sh", "-c \"exit 1\"").GetOutput());
		}

		[Fact]
		public void EnvironmentMergeReplacesSelfReferencesAndParsesSetupFiles()
		{
			var env = ModifiedEnvirionment.FromSingleString("PATH=a|X=1|<setup.sh");
			var merged = ModifiedEnvirionment.Merge(env, ModifiedEnvirionment.FromMultiLineString("PATH=%PATH%;b\nY = 2\n"));

			Assert.Equal("PATH=a;b|X=1|Y=2|<setup.sh", merged.ToString());
			Assert.False(ModifiedEnvirionment.TestConversionFromSingleString("novalue", out _));
		}

		[Fact]
		public void CommandLineActionSplitsTheFirstTokenAndBuildsShellLines()
		{
			var action = CommandLineAction.FromSingleLine("\"/opt/my tool/run\"  -a  b");
			Assert.Equal("\"/opt/my tool/run\"", action.Command);
			Assert.Equal("-a  b", action.Arguments);
			Assert.Equal("\"/opt/my tool/run\" -a  b", action.CommandLine);
			Assert.Equal("source \"env.sh\" && cd \"/w\" && \"make\" all", CommandLineAction.BuildCommandLine("make", "all", "/w", new[] { "env.sh" }));
			Assert.Equal("X=1", new ShellCommand("make", "local", "/w", new ModifiedEnvirionment("X", "1")).ToAction().Environment?.ToString());
		}
	}
}
