using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using VisualGDBExtensibility;
using ZalmeZa.Debugging;
using Xunit;

namespace MelriLor.Tests.Part001Gdb
{
	/// <summary>
	/// Builds program.c with gcc -g -O0 into a temporary folder and starts gdb on it.
	/// </summary>
	public class GdbTarget : IDisposable
	{
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "gdbtest-" + Guid.NewGuid().ToString("N"));
		public readonly string Source;
		public readonly string Executable;
		public readonly BlockingCollection<StopEvent> Stops = new BlockingCollection<StopEvent>();
		public GdbSession Session;

		public GdbTarget()
			: this(null)
		{
		}

		GdbTarget(string unused, [CallerFilePath] string thisFile = null)
		{
			Directory.CreateDirectory(Folder);
			Source = Path.Combine(Folder, "program.c");
			File.Copy(Path.Combine(Path.GetDirectoryName(thisFile), "program.c"), Source);
			Executable = Path.Combine(Folder, "program");
			using (Process gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o program program.c") { WorkingDirectory = Folder, UseShellExecute = false }))
			{
				gcc.WaitForExit();
				Assert.Equal(0, gcc.ExitCode);
			}
		}

		public int Line(string marker)
		{
			string[] lines = File.ReadAllLines(Source);
			return Array.FindIndex(lines, l => l.Contains("/* " + marker + " */")) + 1;
		}

		public GdbSession Start(string arguments = null, string gdbPath = "gdb", string entryPoint = "main", DebugSessionStartMode startMode = DebugSessionStartMode.Unknown)
		{
			Session = new GdbSession(new GDBSessionLaunchOptions { SpecialStartMode = startMode }, new GdbDebugEngine { GdbPath = gdbPath, Executable = Executable, Arguments = arguments, EntryPoint = entryPoint }, null);
			Session.Stopped += (s, e) => Stops.Add(e);
			Session.Start();
			return Session;
		}

		public StopEvent NextStop()
		{
			Assert.True(Stops.TryTake(out StopEvent stop, 20000), "gdb did not stop\n" + string.Join("\n", Session.SessionWrapper.GetLog().Lines));
			return stop;
		}

		public void Dispose()
		{
			Session?.Dispose();
			try
			{
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
