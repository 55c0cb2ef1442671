/*
 * Starts a local process with redirected output and collects its stdout and stderr lines on two
 * reader threads. An optional listener is told of the start, of each line and of the exit. Each
 * reader sets its own event when its stream ends, and GetOutput waits on both events before
 * returning the collected lines. Cancel sets both events, so a waiting GetOutput returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Commands;

/// <summary>
/// Wraps System.Diagnostics.Process and captures the process output in background threads
/// </summary>
public class ProcessOutputCapture
{
	System.Diagnostics.Process m_Process;
	List<string> m_Output = new List<string>();
	List<string> m_Errors = new List<string>();
	ManualResetEvent m_stopOut = new ManualResetEvent(false), m_stopError = new ManualResetEvent(false);
	bool m_Stopped;
	Thread m_OutputThread, m_ErrorThread;

	public int ExitCode => m_Process.ExitCode;

	public List<string> ErrorLines => m_Errors;

	public delegate void OutputCallback(ProcessEventKind type, string text);
	public enum ProcessEventKind
	{
		Started,
		Output,
		Finished,
	}

	readonly OutputCallback m_Listener;
	public ProcessOutputCapture(string exe, string arguments, string currentDirectory = null, ModifiedEnvirionment env = null, OutputCallback listener = null, bool standardInput = false)
	{
		m_Listener = listener;
		m_Process = new System.Diagnostics.Process();
		m_Process.StartInfo.FileName = exe;
		m_Process.StartInfo.Arguments = arguments;

		if (env != null)
		{
			foreach (var rec in env.Records)
				m_Process.StartInfo.EnvironmentVariables[rec.VariableName] = System.Environment.ExpandEnvironmentVariables(rec.Value);
		}
        m_Process.StartInfo.UseShellExecute = false;
		m_Process.StartInfo.CreateNoWindow = true;
		m_Process.StartInfo.WorkingDirectory = currentDirectory;
		// Checked after StartInfo is filled but before anything starts, so a missing directory
		// raises IOException and no Started notice is sent.
		if (currentDirectory != null && !Directory.Exists(currentDirectory))
			throw new IOException("Cannot launch " + exe + " " + arguments + " in " + currentDirectory + ": directory does not exist");

		m_Process.StartInfo.RedirectStandardError = true;
		m_Process.StartInfo.RedirectStandardOutput = true;
		m_Process.StartInfo.RedirectStandardInput = standardInput;
		if (m_Listener != null)
			m_Listener(ProcessEventKind.Started, exe + " " + arguments);

		m_Process.Start();

		m_OutputThread = new Thread(ReaderThreadFunc);
		m_ErrorThread = new Thread(ReaderThreadFunc);
		m_OutputThread.Start(new ReaderContext() { reader = m_Process.StandardOutput, lines = m_Output, doneEvent = m_stopOut });
		m_ErrorThread.Start(new ReaderContext() { reader = m_Process.StandardError, lines = m_Errors, doneEvent = m_stopError });
	}

	/// <summary>
	/// Runs once per stream. The finally sets the done event even if reading throws, so GetOutput
	/// does not wait on it forever.
	/// </summary>
	void ReaderThreadFunc(object argsObj)
	{
		ReaderContext args = (ReaderContext)argsObj;
		try
		{
			while (!args.reader.EndOfStream)
			{
				string line = args.reader.ReadLine();
				if (line == null)
					break;

				if (m_Listener != null)
					m_Listener(ProcessEventKind.Output, line);
				args.lines.Add(line);
			}
		}
		finally
		{
			args.doneEvent.Set();
		}
	}

	/// <summary>
	/// Each wait may take the full timeout, so one call can block about twice as long. It returns
	/// false as soon as one event stays unset through its wait.
	/// </summary>
	bool WaitForBothEvents(WaitHandle x, WaitHandle y, int timeout)
	{
		if (!x.WaitOne(timeout, false))
			return false;
		if (!y.WaitOne(timeout, false))
			return false;
		return true;
	}

	/// <summary>
	/// Polls in 100 ms steps. If the process exited more than 300 ms ago while a reader is still
	/// running, the readers are aborted and the events set so the loop ends. Returns null after
	/// Cancel, or after a nonzero exit code when exceptionOnError is set. Otherwise every stdout
	/// line comes first, then the stderr lines unless ignoreErrors, so the two streams are not
	/// interleaved.
	/// </summary>
	public List<string> GetOutput(bool exceptionOnError = true, bool ignoreErrors = false)
	{
		while (!WaitForBothEvents(m_stopOut, m_stopError, 100))
		{
			if (m_Process.HasExited)
			{
				if ((DateTime.Now - m_Process.ExitTime).TotalMilliseconds > 300)
				{
					try
					{
						m_OutputThread.Abort();
						m_ErrorThread.Abort();
						m_stopOut.Set();
						m_stopError.Set();
					}
					catch { }
					break;
				}
			}
		}

		if (m_Stopped)
			return null;

		if (exceptionOnError)
		{
			m_Process.WaitForExit();
			if (m_Listener != null)
				m_Listener(ProcessEventKind.Finished, string.Format("Command exited with code {0}", m_Process.ExitCode));

			if (m_Process.ExitCode != 0)
				return null;
		}

		List<string> result = new List<string>();
		result.AddRange(m_Output);
		if (!ignoreErrors)
			result.AddRange(m_Errors);
		
		return result;
	}

	class ReaderContext
	{
		public StreamReader reader;
		public List<string> lines;
		public ManualResetEvent doneEvent;
	}

	/// <summary>
	/// The flag is set before the events, so a GetOutput they wake sees it and returns null. A
	/// failed Kill, for example on a process that has already exited, is ignored.
	/// </summary>
	public void Cancel(bool kill)
	{
		m_Stopped = true;
		if (kill)
		{
			try 
			{ 
				m_Process.Kill(); 
			} 
			catch (Exception) { }
		}
		m_stopOut.Set();
		m_stopError.Set();
	}
}
