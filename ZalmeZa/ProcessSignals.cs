/*
 * Runs a process under a break agent and signals it by process ID through named semaphores.
 * Handlers warn when the child reacts badly to Ctrl-C or Ctrl-Break. CreateSignalHandler picks the
 * handler from the same useCtrlBreak choice that WrapWithAgent encodes as a /b switch.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ZalmeZa.Commands;

public static class ProcessSignals
{
	/// <summary>
	/// For example, agent A, program my app, arguments -x and useCtrlBreak give FileName A and
	/// Arguments /b "my app" -x. If breakCmd or psInfo is null, it returns false and leaves psInfo
	/// as it was.
	/// </summary>
	public static bool WrapWithAgent(string breakCmd, bool useCtrlBreak, ProcessStartInfo psInfo)
	{
		if (breakCmd == null || psInfo == null)
			return false;

		string cmdLine = psInfo.FileName;
		if (cmdLine.IndexOf(' ') != -1 && !cmdLine.StartsWith("\""))
			cmdLine = "\"" + cmdLine + "\"";
		if (useCtrlBreak)
			cmdLine = "/b " + cmdLine;
		psInfo.Arguments = cmdLine + " " + psInfo.Arguments;
		psInfo.FileName = breakCmd;

		return true;
	}

	/// <summary>
	/// Opens or creates the named semaphore for that process and releases it once for the agent to
	/// pick up. Any failure gives false.
	/// </summary>
	public static bool SignalBreak(int processId)
	{
		try
		{
			var ev = new Semaphore(0, int.MaxValue, $"VisualGDBAgent_Break_{processId}");
			ev.Release();
			ev.Close();
			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Uses the same scheme as SignalBreak with a separate terminate name.
	/// </summary>
	public static bool SignalTerminate(int processId)
	{
		try
		{
			var ev = new Semaphore(0, int.MaxValue, $"VisualGDBAgent_Terminate_{processId}");
			ev.Release();
			ev.Close();
			return true;
		}
		catch
		{
			return false;
		}
	}

	public interface IProcessContext
	{
		string ProjectName { get; }
		void ShowWarning(ProcessWarningKind type, string message);
	}

	public static ISignalHandler CreateSignalHandler(bool useCtrlBreak, IProcessContext modifier) => useCtrlBreak ? new CtrlBreakSignalHandler(modifier) : new CtrlCSignalHandler(modifier);

	public interface ISignalHandler : IDisposable
	{
		void MarkCtrlSent();
		void CheckExit();
		void ClearCtrlSent();
		void MarkTerminating();
	}

	/// <summary>
	/// After MarkCtrlSent, a loop on its own thread checks once per second whether ClearCtrlSent
	/// came within 3000 ms. If it did not, the loop shows one warning and stops, so the warning
	/// appears 3 to 4 seconds after the mark. Dispose ends the loop.
	/// </summary>
	class CtrlCSignalHandler : ISignalHandler
	{
		const int CtrlTimeoutMsec = 3000;
		bool exit;
		DateTime lastRunningConfirmation;
		readonly ManualResetEvent killerFinished = new ManualResetEvent(false);
		readonly IProcessContext modifier;
		public CtrlCSignalHandler(IProcessContext config)
		{
			modifier = config;
			new Thread(Func).Start();
		}

		void Func()
		{
			try
			{
				while (!killerFinished.WaitOne(1000, false))
				{
					if (exit)
					{
						if ((DateTime.Now - lastRunningConfirmation).TotalMilliseconds > CtrlTimeoutMsec)
						{
							modifier.ShowWarning(ProcessWarningKind.CtrlCNotResponding, $"Warning: a process is not responding to the Ctrl-C event sent by {modifier.ProjectName}.\r\nPlease try switching to Ctrl-Break events in {modifier.ProjectName} project properties.");
							return;

						}
					}
				}
			}
			catch { }
		}
		public void MarkCtrlSent()
		{
			exit = true;
			lastRunningConfirmation = DateTime.Now;
		}
		public void Dispose()
		{
			killerFinished.Set();
		}

		public void MarkTerminating()
		{
		}

		public void CheckExit()
		{
		}

		public void ClearCtrlSent()
		{
			exit = false;
		}
	}

	/// <summary>
	/// CheckExit is called on process exit and warns when the exit came less than 250 ms after the
	/// last break. Before any break, lastBreakAt is DateTime.MinValue, so there is no warning, and
	/// none is shown after MarkTerminating.
	/// </summary>
	class CtrlBreakSignalHandler : ISignalHandler
	{
		DateTime lastBreakAt;
		bool disposed;
		IProcessContext modifier;

		const int MaxAppTimeAfterBreak = 250;
		public CtrlBreakSignalHandler(IProcessContext modifier)
		{
			this.modifier = modifier;
		}

		public void MarkCtrlSent()
		{
			lastBreakAt = DateTime.Now;
		}

		public void CheckExit()
		{
			if (!disposed)
			{
				if ((DateTime.Now - lastBreakAt).TotalMilliseconds < MaxAppTimeAfterBreak)
					modifier.ShowWarning(ProcessWarningKind.CtrlBreakExited, $"Warning: a process terminated shortly after {modifier.ProjectName} sent a Ctrl-Break event.\r\nPlease try switching to Ctrl-C events in {modifier.ProjectName} project properties.");
			}
		}

		public void ClearCtrlSent()
		{
		}

		public void Dispose()
		{
		}

		public void MarkTerminating()
		{
			disposed = true;
		}
	}

	public enum ProcessWarningKind
	{
		CtrlBreakExited,
		CtrlCNotResponding,
	}
}
