/*
 * Runs commands as local processes and streams their output as events. Schedule builds a
 * ProcessHandle using an agent executable located once per runner. StartSession wraps that handle
 * in a ProcessSession that turns raw byte chunks into line events. A handle does nothing until
 * Reset starts the process and one reader thread per output stream; TryRead then waits for exit
 * and joins those threads, and Dispose stops the process, joins the threads and deletes any
 * temporary script.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Commands;

public class LocalCommandRunner : IScheduler, ICommandRunner2
{
	/// <summary>
	/// The signal number passed to the native kill calls in TryInterrupt.
	/// </summary>
	const int SigInt = 2;

	bool _agentPathResolved;
	string _agentPath;
	readonly string _agentDirectory;

	public LocalCommandRunner() : this(null)
	{
	}

	public RemoteHostSettings HostSettings => null;

	readonly IFileSystem _fileSystem = new LocalFileSystem();

	public LocalCommandRunner(string agentDirectory)
	{
		_agentDirectory = agentDirectory;
	}

	public static IStreamChannel CreateProcess(ShellCommand command, NodeFlags flags, string agentPath)
	{
		return new ProcessHandle(command, flags, agentPath);
	}

	/// <summary>
	/// Returns true only when the native kill call returns 0; on a platform that is neither of the
	/// two values, it returns false without calling anything.
	/// </summary>
	public static bool TryInterrupt(int pid)
	{
		if (PlatformInfo.CurrentPlatform == ReviewStage.WindowsStyle)
			return KillHelperLinux.kill(pid, SigInt) == 0;
		return PlatformInfo.CurrentPlatform == ReviewStage.UnixStyle && KillHelper.kill(pid, SigInt) == 0;
	}

	public IStreamChannel Schedule(ShellCommand command, NodeFlags flags = NodeFlags.None)
	{
		return new ProcessHandle(command, flags, FindAgent());
	}

	public IFileSystem FileSystem => _fileSystem;

	/// <summary>
	/// The lookup runs once per runner. The given directory is tried first, then the application
	/// base directory. If neither holds vgagent.exe, the null result is cached and returned on
	/// every later call.
	/// </summary>
	string FindAgent()
	{
		if (!_agentPathResolved)
		{
			if (_agentDirectory != null)
			{
				string candidate = Path.Combine(_agentDirectory, "vgagent.exe");
				if (File.Exists(candidate))
					_agentPath = candidate;
			}
			if (_agentPath == null)
			{
				string candidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vgagent.exe");
				if (File.Exists(candidate))
					_agentPath = candidate;
			}
			_agentPathResolved = true;
		}
		return _agentPath;
	}

	public ICommandRunner StartSession(CommandLineAction action, LayoutFlags2 flags = LayoutFlags2.None)
	{
		// The session is returned unstarted, and its Reset must be called before any output
		// arrives.
		return new ProcessSession(Schedule(action.ToPortableProcessRequest(null), NodeFlags.None), action, flags);
	}

	class ProcessHandle : IStreamChannel, IScanner, IDisposable
	{
		readonly NodeFlags _flags;
		readonly Process _process;
		readonly bool _wrappedWithAgent;
		IDisposable _job;
		string _scriptFile;
		Thread _stdoutThread;
		Thread _stderrThread;
		bool _disposed;
		bool _started;
		int? _exitCode;
		object _lock = new object();

		public ProcessHandle(ShellCommand command, NodeFlags flags, string agentPath)
		{
			_flags = flags;
			_process = new Process();
			// Processes on the platform equal to default(ReviewStage) are launched directly or
			// through cmd; on all other platforms the command runs from a temporary shell script.
			if (PlatformInfo.CurrentPlatform == default(ReviewStage))
			{
				if ((flags & NodeFlags.Archived) != 0)
				{
					_process.StartInfo.FileName = "cmd";
					_process.StartInfo.Arguments = "/c " + command.Command;
				}
				else
				{
					// The first span of the command line is taken as the executable, and
					// everything after that span's end becomes the arguments.
					var executable = StringHelpers.SplitCommandLineWithSpans(command.Command, false).FirstOrDefault();
					_process.StartInfo.FileName = executable.Text.Trim();
					_process.StartInfo.Arguments = command.Command.Substring(executable.End).Trim();
				}
				// Agent wrapping is tried only for the Hidden or ReadOnly flags, and its result
				// decides whether Skip and MoveNext signal through the agent or act on the process
				// directly.
				if ((flags & (NodeFlags.Hidden | NodeFlags.ReadOnly)) != 0)
					_wrappedWithAgent = ProcessSignals.WrapWithAgent(agentPath, (flags & NodeFlags.ReadOnly) != 0, _process.StartInfo);
			}
			else
			{
				// The script runs under $SHELL, with bash used when the variable is unset or
				// empty.
				_process.StartInfo.FileName = Environment.GetEnvironmentVariable("SHELL");
				if (string.IsNullOrEmpty(_process.StartInfo.FileName))
					_process.StartInfo.FileName = "bash";

				// The script name is built from the process id, the thread id and a unique suffix,
				// so each handle gets its own file name.
				_scriptFile = Path.Combine(Path.GetTempPath(), "termcmd" + Process.GetCurrentProcess().Id + "-" + Thread.CurrentThread.ManagedThreadId + "-" + Guid.NewGuid().ToString("N") + ".sh");
				using (var writer = new StreamWriter(_scriptFile))
					command.WriteScript(writer, false);
				_process.StartInfo.Arguments = "\"" + _scriptFile + "\"";
			}

			// Each value is expanded against the current process's environment by
			// Environment.ExpandEnvironmentVariables, which replaces %NAME% references; a later
			// record with the same name overwrites an earlier one.
			if (command.Environment != null)
			{
				foreach (ModifiedEnvirionment.Record r in command.Environment.Records)
					_process.StartInfo.EnvironmentVariables[r.VariableName] = Environment.ExpandEnvironmentVariables(r.Value);
			}

			// UseShellExecute must be false for the stream redirection and the
			// EnvironmentVariables set above to take effect.
			_process.StartInfo.UseShellExecute = false;
			_process.StartInfo.CreateNoWindow = true;
			_process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			_process.StartInfo.WorkingDirectory = command.WorkingDirectory;
			_process.StartInfo.RedirectStandardError = true;
			_process.StartInfo.RedirectStandardOutput = true;
			_process.StartInfo.RedirectStandardInput = true;
			// Without EnableRaisingEvents the Exited handler, which reports the exit code to
			// listeners, would never run.
			_process.EnableRaisingEvents = true;
			_process.Exited += OnProcessExited;
		}

		/// <summary>
		/// Process.ExitCode throws until the process has exited.
		/// </summary>
		public int Count => _process.ExitCode;

		/// <summary>
		/// Starts the process and the two reader threads; this must be called before TryRead, which
		/// joins those threads.
		/// </summary>
		public void Reset()
		{
			if (_disposed)
				throw new ObjectDisposedException("Process");
			try
			{
				_process.Start();
				_started = true;
				// The job object is created after Start because it is given the started process.
				if ((_flags & NodeFlags.SystemFile) != 0)
					_job = JobObject.Create(true, new[] { _process });
			}
			catch (Win32Exception ex)
			{
				// Start failures are rethrown with the StartInfo attached, so the file name and
				// arguments that failed remain available.
				throw new ProcessRunner.ProcessStartException(ex, _process.StartInfo);
			}

			Stream stdout = _process.StandardOutput.BaseStream;
			Stream stderr = _process.StandardError.BaseStream;
			// The stdout pump reports OutputStreamKind.Normal and the stderr pump reports
			// OutputStreamKind.Error; listeners see these kinds as given.
			_stdoutThread = new Thread(() => PumpOutput(stdout, OutputStreamKind.Normal));
			_stderrThread = new Thread(() => PumpOutput(stderr, OutputStreamKind.Error));
			_stdoutThread.Start();
			_stderrThread.Start();
		}

		void PumpOutput(Stream stream, OutputStreamKind kind)
		{
			try
			{
				// One 64 KB buffer is reused for every read, and each chunk is raised as soon as
				// it arrives, so chunk boundaries follow the pipe reads, not line ends.
				byte[] buffer = new byte[65536];
				for (;;)
				{
					int done = stream.Read(buffer, 0, buffer.Length);
					if (done == 0)
						break;
					DataReceived?.Invoke(this, new ProcessEventArgs.OutputDataEventArgs(new ByteSegment(buffer, 0, done), kind));
				}
			}
			catch
			{
			}
			finally
			{
				// Raised for this stream once the loop ends, whether it ended at end of stream or
				// by an exception.
				DataReceived?.Invoke(this, new ProcessEventArgs.OutputTextEventArgs(kind));
			}
		}

		public void Dispose()
		{
			if (_disposed)
				return;

			// The process is stopped first so that both pipes close and the reader threads can be
			// joined; a process that never started has nothing to stop.
			if (_started && !_process.HasExited)
			{
				try
				{
					Skip();
				}
				catch
				{
				}
			}

			// Waits up to 100 ms and stores the exit code, so that OnProcessExited, which prefers
			// the stored value, can still report it.
			if (_started && _process.WaitForExit(100))
			{
				try
				{
					_exitCode = _process.ExitCode;
				}
				catch
				{
				}
			}

			JoinOutputThreads();

			lock (_lock)
				_disposed = true;

			try
			{
				if (_scriptFile != null)
					File.Delete(_scriptFile);
			}
			catch
			{
			}

			_job?.Dispose();
			_process.Dispose();
		}

		void JoinOutputThreads()
		{
			_stdoutThread?.Join();
			_stderrThread?.Join();
		}

		void OnProcessExited(object sender, EventArgs e)
		{
			int? exitCode = null;
			try
			{
				lock (_lock)
					exitCode = _exitCode ?? _process.ExitCode;
			}
			catch
			{
			}
			DataReceived?.Invoke(this, new ProcessEventArgs.ExitEventArgs(exitCode));
		}

		public event TypedEventHandler<IStreamChannel, ProcessEventArgs> DataReceived;

		public void Skip()
		{
			// An unwrapped process gets 100 ms to exit on its own before it is killed; a wrapped
			// one is asked to terminate through the agent.
			if (!_wrappedWithAgent)
			{
				try
				{
					if (!_process.WaitForExit(100))
						_process.Kill();
				}
				catch
				{
				}
			}
			else
				ProcessSignals.SignalTerminate(_process.Id);
		}

		public bool MoveNext()
		{
			// On the default platform only an agent-wrapped process can be sent a break; elsewhere
			// TryInterrupt sends SIGINT, and any exception yields false.
			if (PlatformInfo.CurrentPlatform == default(ReviewStage))
			{
				if (!_wrappedWithAgent)
					return false;
				return ProcessSignals.SignalBreak(_process.Id);
			}

			try
			{
				return TryInterrupt(_process.Id);
			}
			catch
			{
				return false;
			}
		}

		public void Write(byte[] data)
		{
			// Input is flushed after every write, so the child receives it without waiting for a
			// buffer to fill.
			_process.StandardInput.BaseStream.Write(data, 0, data.Length);
			_process.StandardInput.BaseStream.Flush();
		}

		public bool TryRead(int timeoutMs)
		{
			if (!_process.WaitForExit(timeoutMs))
				return false;
			// Joining the reader threads after exit means every output chunk has been raised
			// before this returns true.
			JoinOutputThreads();
			return true;
		}
	}

	public class LocalFileSystem : IFileSystem
	{
		/// <summary>
		/// The existence check comes first, so a missing file gives an IOException naming the path;
		/// the time is applied as UTC.
		/// </summary>
		public void SetLastWrite(string path, DateTime time)
		{
			if (!File.Exists(path))
				throw new IOException(path + " does not exist");
			File.SetLastWriteTimeUtc(path, time);
		}

		public void Watch(string path, StatusCallback callback)
		{
			Directory.CreateDirectory(path);
		}

		public void Delete(string path)
		{
			if (Directory.Exists(path))
				FileSystemHelper.TrashItems(path, Path.GetTempPath(), false);
		}

		public void CreateDirectory(string path)
		{
			if (File.Exists(path))
				File.Delete(path);
		}

		public bool Exists(string path)
		{
			return File.Exists(path);
		}

		public FileSystemTypes.FileStamp GetInfo(string path)
		{
			if (!File.Exists(path))
				throw new IOException(path + " does not exist");
			// FileShare.ReadWrite lets a file that another process still has open for writing be
			// measured.
			using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new FileSystemTypes.FileStamp(stream.Length, File.GetLastWriteTimeUtc(path));
		}

		public bool CanWrite(string path)
		{
			return Directory.Exists(path);
		}

		public FileSystemTypes.FileEntry[] ListEntries(string path, FileSystemTypes.FileFlags flags)
		{
			ExtendedPath extendedPath = ExtendedPath.FromPath(path);
			var result = new List<FileSystemTypes.FileEntry>();
			foreach (FileMetadata entry in EpochTime.FileSystem.EnumerateEntries(extendedPath, false))
			{
				result.Add(new FileSystemTypes.FileEntry
				{
					Name = entry.Name,
					Size = entry.FileIndex,
					Kind = entry.HasAttribute(FileAttributes.Directory) ? FileSystemTypes.FileEntryKind.Directory : FileSystemTypes.FileEntryKind.Regular,
					Inode = (int)(DateTime.FromFileTimeUtc(entry.LastWriteTime) - PathHelper.UnixEpoch).TotalSeconds
				});
			}
			return result.ToArray();
		}
	}

	class ProcessSession : ICommandRunner, IScanner, IDisposable
	{
		IStreamChannel _channel;
		readonly CommandLineAction _action;
		/// <summary>
		/// Separate line buffers keep a partial line of one stream kind from being joined with
		/// bytes of the other; chunks of default(OutputStreamKind) go to one buffer and every other
		/// kind to the second.
		/// </summary>
		readonly LineBuffer _otherKindLines = new LineBuffer();
		readonly LineBuffer _defaultKindLines = new LineBuffer();

		public ProcessSession(IStreamChannel channel, CommandLineAction action, LayoutFlags2 flags)
		{
			_channel = channel;
			_channel.DataReceived += OnChannelData;
			_action = action;
		}

		void OnChannelData(IStreamChannel sender, ProcessEventArgs args)
		{
			if (args is ProcessEventArgs.OutputDataEventArgs data)
			{
				var buffer = data.Channel == default(OutputStreamKind) ? _defaultKindLines : _otherKindLines;
				// Each line that Append returns is re-raised as an output event tagged with the
				// chunk's stream kind.
				foreach (string line in buffer.Append(data.Data.Array, data.Data.Offset, data.Data.Count))
					Finished?.Invoke(this, new CommandEventArgs.CommandOutputEventArgs(line, data.Channel));
			}
			else if (args is ProcessEventArgs.ExitEventArgs exit)
			{
				Finished?.Invoke(this, new CommandEventArgs.CommandExitEventArgs(exit.ExitCode));
			}
		}

		public CommandLineAction CurrentAction => _action;

		public int Count => _channel.Count;

		public event TypedEventHandler<ICommandRunner, CommandEventArgs> Finished;

		public void Dispose()
		{
			_channel.Dispose();
		}

		public void Skip()
		{
			_channel.Skip();
		}

		public bool MoveNext()
		{
			return _channel.MoveNext();
		}

		public void Execute(string text)
		{
			// A newline is appended so the text arrives as one complete input line, UTF-8 encoded.
			byte[] data = Encoding.UTF8.GetBytes(text + "\n");
			_channel.Write(data);
		}

		public void Reset()
		{
			_channel.Reset();
		}

		public bool TryRead(int timeoutMs)
		{
			return _channel.TryRead(timeoutMs);
		}
	}

	/// <summary>
	/// Binds kill(pid, sig) from the named C library; POSIX kill returns 0 on success.
	/// </summary>
	static class KillHelperLinux
	{
		const string library = "libc.so.6";

		[DllImport(library, SetLastError = true)]
		internal static extern int kill(int pid, int sig);
	}

	static class KillHelper
	{
		const string library = "libSystem.dylib";

		[DllImport(library, SetLastError = true)]
		internal static extern int kill(int pid, int sig);
	}
}
