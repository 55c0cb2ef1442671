using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace VisualGDBExtensibility
{
	public class GdbException : Exception
	{
		public GdbException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// Sends GDB/MI commands to a running gdb and reads its output. Each command gets a token; the
	/// result record with that token completes it. Async records, stream records and lines that are
	/// not MI (program output) go to the session.
	/// </summary>
	public class GdbCommandRunner : IDisposable
	{
		readonly Process _Gdb;
		readonly SessionLog _Log;
		readonly Thread _Reader;
		readonly object _CommandLock = new object();
		readonly object _Lock = new object();
		readonly Dictionary<int, MIRecord> _Results = new Dictionary<int, MIRecord>();
		StringBuilder _ConsoleOutput;
		int _NextToken = 1;
		bool _Exited;
		internal Action<MIRecord> AsyncRecordReceived;
		internal Action<string> OutputReceived;
		internal Action GdbExited;

		public int CommandTimeout = 30000;

		internal GdbCommandRunner(Process gdb, SessionLog log)
		{
			_Gdb = gdb;
			_Log = log;
			_Reader = new Thread(ReadOutput) { IsBackground = true, Name = "GDB output reader" };
			_Reader.Start();
		}

		public SessionLog Log => _Log;

		public bool GdbHasExited()
		{
			lock (_Lock)
				return _Exited;
		}

		void ReadOutput()
		{
			try
			{
				string line;
				while ((line = _Gdb.StandardOutput.ReadLine()) != null)
				{
					_Log.Add(line);
					MIRecord record = MIRecord.Parse(line);
					switch (record.Kind)
					{
						case MIRecordKind.Result:
							lock (_Lock)
							{
								if (record.Token.HasValue)
								{
									_Results[record.Token.Value] = record;
									Monitor.PulseAll(_Lock);
								}
							}
							break;
						case MIRecordKind.Console:
							lock (_Lock)
								_ConsoleOutput?.Append(record.Text);
							break;
						case MIRecordKind.Exec:
						case MIRecordKind.Notify:
						case MIRecordKind.Status:
							AsyncRecordReceived?.Invoke(record);
							break;
						case MIRecordKind.Target:
							OutputReceived?.Invoke(record.Text);
							break;
						case MIRecordKind.Other:
							OutputReceived?.Invoke(record.Text + "\n");
							break;
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			lock (_Lock)
			{
				_Exited = true;
				Monitor.PulseAll(_Lock);
			}
			GdbExited?.Invoke();
		}

		/// <summary>
		/// Runs one MI command and returns its result record. An ^error result throws a
		/// GdbException with GDB's message.
		/// </summary>
		public MIRecord RunCommand(string command)
		{
			if (!TryRunCommand(command, out MIRecord result))
				throw new GdbException(result?.ErrorMessage ?? "GDB did not reply to " + command);
			return result;
		}

		public bool TryRunCommand(string command, out MIRecord result)
		{
			lock (_CommandLock)
			{
				int token;
				lock (_Lock)
				{
					if (_Exited)
					{
						result = null;
						return false;
					}
					token = _NextToken++;
				}
				string line = token.ToString(CultureInfo.InvariantCulture) + command;
				_Log.Add(line);
				try
				{
					_Gdb.StandardInput.WriteLine(line);
					_Gdb.StandardInput.Flush();
				}
				catch (IOException)
				{
					result = null;
					return false;
				}

				DateTime deadline = DateTime.Now.AddMilliseconds(CommandTimeout);
				lock (_Lock)
				{
					while (!_Results.TryGetValue(token, out result) && !_Exited)
					{
						TimeSpan left = deadline - DateTime.Now;
						if (left <= TimeSpan.Zero)
							break;
						Monitor.Wait(_Lock, left);
					}
					_Results.Remove(token);
				}
				return result != null && result.Class != "error";
			}
		}

		/// <summary>
		/// Runs a CLI command through the MI interpreter and returns what it printed.
		/// </summary>
		public string RunConsoleCommand(string command, int thread = -1, int frame = -1)
		{
			lock (_CommandLock)
			{
				lock (_Lock)
					_ConsoleOutput = new StringBuilder();
				try
				{
					TryRunCommand("-interpreter-exec" + FormatContext(thread, frame) + " console " + Quote(command), out MIRecord result);
					if (result?.ErrorMessage != null)
						throw new GdbException(result.ErrorMessage);
					lock (_Lock)
						return _ConsoleOutput.ToString();
				}
				finally
				{
					lock (_Lock)
						_ConsoleOutput = null;
				}
			}
		}

		/// <summary>
		/// Holds the command lock for the scope, so that a series of commands made for one request
		/// is not interleaved with commands from another thread.
		/// </summary>
		public IDisposable AdaptTag(IRequestTag tag)
		{
			Monitor.Enter(_CommandLock);
			return new CommandScope(_CommandLock);
		}

		class CommandScope : IDisposable
		{
			object _Lock;

			public CommandScope(object lockObject)
			{
				_Lock = lockObject;
			}

			public void Dispose()
			{
				object lockObject = Interlocked.Exchange(ref _Lock, null);
				if (lockObject != null)
					Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// Runs the program again from its start; the confirmation is off for the whole session.
		/// </summary>
		public bool TryRestart(out string error)
		{
			if (TryRunCommand("-exec-run", out MIRecord result))
			{
				error = null;
				return true;
			}
			error = result?.ErrorMessage ?? "GDB did not restart the program";
			return false;
		}

		public static string Quote(string text)
		{
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		public static string FormatContext(int thread, int frame)
		{
			string context = "";
			if (thread > 0)
				context += " --thread " + thread.ToString(CultureInfo.InvariantCulture);
			if (frame >= 0)
				context += " --frame " + frame.ToString(CultureInfo.InvariantCulture);
			return context;
		}

		public virtual void Dispose()
		{
			if (!GdbHasExited())
				TryRunCommand("-gdb-exit", out _);
			try
			{
				if (!_Gdb.WaitForExit(3000))
					_Gdb.Kill();
			}
			catch (InvalidOperationException)
			{
			}
			_Gdb.Dispose();
		}

		public class FrameSelector
		{
			public int Level;
		}
	}

	/// <summary>
	/// Everything that passed between the front end and gdb; written to a log file when a report
	/// asks for it.
	/// </summary>
	public class SessionLog
	{
		readonly List<string> _Lines = new List<string>();
		readonly string _FileName;

		public SessionLog()
		{
			_FileName = Path.Combine(Path.GetTempPath(), string.Format("gdb-{0}-{1}.log", Process.GetCurrentProcess().Id, Guid.NewGuid().ToString("N").Substring(0, 8)));
		}

		public void Add(string line)
		{
			lock (_Lines)
				_Lines.Add(line);
		}

		public string[] Lines
		{
			get
			{
				lock (_Lines)
					return _Lines.ToArray();
			}
		}

		public IEnumerable<string> GetLogFiles()
		{
			try
			{
				File.WriteAllLines(_FileName, Lines);
			}
			catch (IOException)
			{
				return new string[0];
			}
			return new[] { _FileName };
		}

		public SessionReport CreateReport(string title)
		{
			return new SessionReport(title, string.Join(Environment.NewLine, Lines), GetLogFiles());
		}
	}

	public class SessionReport
	{
		public readonly string Title;
		public readonly string Text;
		readonly string[] _LogFiles;

		public SessionReport(string title, string text, IEnumerable<string> logFiles)
		{
			Title = title;
			Text = text;
			_LogFiles = new List<string>(logFiles).ToArray();
		}

		public IEnumerable<string> GetLogFiles()
		{
			return _LogFiles;
		}
	}

	/// <summary>
	/// Identifies one request of the front end; commands run for it go through AdaptTag.
	/// </summary>
	public interface IRequestTag : VisualGDBExpressions.IRunToCursorHost
	{
	}
}
