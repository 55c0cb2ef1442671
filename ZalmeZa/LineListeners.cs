/*
 * Provides two listeners for process output: LineCollector keeps every line in memory, and
 * LineFileWriter appends each line to a file. Both store the exit code when told the process
 * exited and then set an event that their wait method blocks on. A caller can therefore start the
 * process, wait with a timeout, and then read the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MeldeTia.Tools;

public class LineCollector : IProcessOutputListener
{
	public Action<ISessionScope, OutputStreamKind, string> LineCallback;

	public int? ExitCode { get; private set; }

	public void LineReceived(ISessionScope scope, OutputStreamKind kind, string line)
	{
		lock (_lines)
		{
			_lines.Add(line);
		}
		// The callback runs outside the lock, so a slow callback does not hold up readers of
		// Lines.
		LineCallback?.Invoke(scope, kind, line);
	}

	public string[] Lines
	{
		get
		{
			lock (_lines)
			{
				return _lines.ToArray();
			}
		}
	}

	public void OnExited(ISessionScope scope, int? exitCode)
	{
		ExitCode = exitCode;
		completion.Set();
	}

	public bool WaitForCompletion(int timeoutMs)
	{
		return completion.WaitOne(timeoutMs, false);
	}

	public readonly ManualResetEvent completion = new ManualResetEvent(false);
	List<string> _lines = new List<string>();
}

public class LineFileWriter : IProcessOutputListener, IDisposable
{
	readonly System.IO.FileStream _stream;

	public int LineCount;

	string _lastNonEmptyLine;

	public int? ExitCode { get; private set; }

	public readonly ManualResetEvent completion = new ManualResetEvent(false);

	public LineFileWriter(string path)
	{
		// FileMode.Create truncates an existing file, and FileShare.Read lets other readers open
		// it while lines are being written.
		_stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
	}

	public void LineReceived(ISessionScope scope, OutputStreamKind kind, string line)
	{
		LineCount++;
		if (!string.IsNullOrEmpty(line))
		{
			_lastNonEmptyLine = line;
		}

		// Every line, empty ones included, is written UTF-8 encoded with a '\n' terminator.
		var data = System.Text.Encoding.UTF8.GetBytes(line + "\n");
		try
		{
			lock (_stream)
			{
				_stream.Write(data, 0, data.Length);
			}
		}
		catch
		{
		}
	}

	public void OnExited(ISessionScope scope, int? exitCode)
	{
		ExitCode = exitCode;
		completion.Set();
	}

	public bool WaitUntilDone(int timeoutMs)
	{
		return completion.WaitOne(timeoutMs, false);
	}

	public void Dispose()
	{
		try
		{
			_stream.Dispose();
		}
		catch { }
	}
}
