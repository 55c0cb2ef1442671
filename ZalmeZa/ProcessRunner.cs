/*
 * Runs one local process with all three standard streams redirected. It can be launched through a
 * break agent so that it can later be interrupted or terminated by process ID. The constructor
 * only configures StartInfo; Start launches the process, attaches a job object if asked, then
 * calls BeginReading, which by default uses the asynchronous line events. Each output line goes to
 * the listener and to OutputReceived. The exit goes to the listener, the signal handler and
 * ProcessExited, in that order.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using ZalmeZa.Commands;
using System.IO;

/// <summary>
/// A local process with redirected input and output that can be interrupted through a break agent
/// </summary>
public class ProcessRunner : ISessionScope, IDisposable
{
	protected readonly System.Diagnostics.Process ChildProcess;
	readonly IProcessOutputListener consumer;
	readonly ProcessSignals.ISignalHandler SignalHandler;
	bool ProcessIsRemote;
	readonly bool Detachable;
	IDisposable KillOnCloseJob;
	readonly IProcessLauncher OutputProcessingDependencies;

	public ProcessRunner(CommandLineAction command, IProcessOutputListener consumer, string breakCommand = null, ProcessOptions flags = ProcessOptions.UseJob, ProcessSignals.IProcessContext modifier = null)
		: this(command.Command, command.Arguments, command.WorkingDirectory, command.Environment, consumer, breakCommand, flags, modifier, null)
	{
	}

	/// <summary>
	/// The extension prepares StartInfo before WrapWithAgent runs. WrapWithAgent then swaps
	/// FileName for the break command and moves the original program into the arguments, so
	/// CommandLine reports the agent's command line. ProcessIsRemote is true exactly when a break
	/// command was given.
	/// </summary>
	public ProcessRunner(string filename, string arguments, string currentDirectory, ModifiedEnvirionment environment, IProcessOutputListener consumer, string breakCommand = null, ProcessOptions flags = ProcessOptions.UseJob, ProcessSignals.IProcessContext modifier = null, IProcessLauncher extension = null)
	{
		this.consumer = consumer;
		ChildProcess = new System.Diagnostics.Process();
		ChildProcess.StartInfo.FileName = filename;
		ChildProcess.StartInfo.Arguments = arguments;
		OutputProcessingDependencies = extension;
		OutputProcessingDependencies?.PrepareStartInfo(ChildProcess.StartInfo);
		bool useBak = (flags & ProcessOptions.Background) != 0;
		ProcessIsRemote = ProcessSignals.WrapWithAgent(breakCommand, useBak, ChildProcess.StartInfo);
		
		// A signal handler exists only for wrapped processes that have a context. It warns when
		// the process reacts badly to the chosen break kind.
		if (ProcessIsRemote && modifier != null) 
			SignalHandler = ProcessSignals.CreateSignalHandler(useBak, modifier);

		if (environment != null)
		{
			// Values are expanded against this process's environment, so %VAR% references resolve
			// before the child starts.
			foreach (var rec in environment.Records)
				ChildProcess.StartInfo.EnvironmentVariables[rec.VariableName] = System.Environment.ExpandEnvironmentVariables(rec.Value);
		}

		ChildProcess.StartInfo.UseShellExecute = false;
		ChildProcess.StartInfo.CreateNoWindow = true;
		ChildProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
		ChildProcess.StartInfo.WorkingDirectory = currentDirectory;
		ChildProcess.StartInfo.RedirectStandardError = true;
		ChildProcess.StartInfo.RedirectStandardOutput = true;
		ChildProcess.StartInfo.RedirectStandardInput = true;
		// Needed for the Exited event to fire.
		ChildProcess.EnableRaisingEvents = true;
		ChildProcess.Exited += LocalProcess_Exited;
		// The default flags include UseJob, so a job object is created unless the caller passes
		// options without it.
		Detachable = (flags & ProcessOptions.UseJob) != 0;
	}

	public class ProcessStartException : Exception
	{
		public readonly ProcessStartInfo StartInfo;

		public ProcessStartException(Exception ex, ProcessStartInfo startInfo)
			: base($"Failed to start process ({startInfo.FileName} {startInfo.Arguments}) in '{startInfo.WorkingDirectory}' : {ex.Message}", ex)
		{
			StartInfo = startInfo;
		}
	}

	public void Start()
	{
		try
		{
			ChildProcess.Start();
			// The job is created only after a successful start, since it needs the running
			// process.
			if(Detachable)
				KillOnCloseJob = JobObject.Create(true, new System.Diagnostics.Process[] { ChildProcess });
		}
		catch (System.ComponentModel.Win32Exception ex)
		{
			// Wraps only Win32Exception, such as a missing executable, and adds the file,
			// arguments and directory to the message.
			throw new ProcessStartException(ex, ChildProcess.StartInfo);
		}
		// Reading starts only after Start, because the asynchronous line readers need a running
		// process.
		BeginReading();
	}

	/// <summary>
	/// Override this function to initialize stream readers
	/// </summary>
	protected virtual void BeginReading()
	{
		ChildProcess.ErrorDataReceived += LocalProcess_ErrorDataReceived;
		ChildProcess.OutputDataReceived += LocalProcess_OutputDataReceived;

		if (ChildProcess.StartInfo.RedirectStandardError)
			ChildProcess.BeginErrorReadLine();
		if (ChildProcess.StartInfo.RedirectStandardOutput)
			ChildProcess.BeginOutputReadLine();
	}

	/// <summary>
	/// Writes one line to the child's standard input, and is skipped when the extension reports it
	/// is not available. Clearing the Ctrl-sent mark first cancels a pending Ctrl-C warning.
	/// </summary>
	public void SelectItem(string line)
	{
		if (!(OutputProcessingDependencies?.IsAvailable ?? true))
			return;
		SignalHandler?.ClearCtrlSent();
		ChildProcess.StandardInput.WriteLine(line);
	}

	/// <summary>
	/// On the primary platform, only agent-wrapped processes can be interrupted. The handler
	/// records the time first, then the agent is signalled through a named semaphore. On other
	/// platforms the interrupt goes through LocalCommandRunner.
	/// </summary>
	public bool TryEnter()
	{
		if (PlatformInfo.IsPrimaryPlatform)
		{
			if (!ProcessIsRemote)
				return false;
			SignalHandler?.MarkCtrlSent();
			return ProcessSignals.SignalBreak(ChildProcess.Id);
		}
		else
		{
			return LocalCommandRunner.TryInterrupt(ChildProcess.Id);
		}
	}

	/// <summary>
	/// CheckExit runs after the listener, so a Ctrl-Break warning follows the exit notice.
	/// </summary>
	private void LocalProcess_Exited(object sender, EventArgs e)
	{
		consumer?.OnExited(this, ChildProcess.ExitCode);
		SignalHandler?.CheckExit();
		ProcessExited?.Invoke(ChildProcess.ExitCode);
	}

	public event Action<OutputStreamKind, string> OutputReceived;
	public event Action<int> ProcessExited;

	private void LocalProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
	{
		// Null Data marks the end of the stream and is dropped. Exceptions from listeners are
		// swallowed so they do not escape into the reader callback.
		if (e.Data != null)
		{
			try
			{
				RaiseLineReceived(OutputStreamKind.Normal, e.Data);
			}
			catch { }
		}
	}

	private void LocalProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
	{
		if (e.Data != null)
		{
			try
			{
				RaiseLineReceived(OutputStreamKind.Error, e.Data);
			}
			catch { }
		}
	}

	protected void RaiseLineReceived(OutputStreamKind lineType, string data)
	{
		consumer?.LineReceived(this, lineType, data);
		OutputReceived?.Invoke(lineType, data);
	}

	/// <summary>
	/// Releases all resources used by the component
	/// </summary>
	public void Dispose()
	{
		// MarkTerminating comes first, so the exit caused here is not reported as a reaction to
		// Ctrl-Break. If the extension's Register returns true, the process is left to the
		// extension and nothing is killed. A local process gets 100 ms to exit before Kill, and a
		// wrapped one is asked to terminate through the agent. Errors are ignored.
		try
		{
			if (SignalHandler != null)
				SignalHandler.MarkTerminating();
			if (OutputProcessingDependencies != null && OutputProcessingDependencies.Register(ChildProcess))
				return;

			if (!ProcessIsRemote)
			{
				if (!ChildProcess.WaitForExit(100))
					ChildProcess.Kill();
			}
			else
				ProcessSignals.SignalTerminate(ChildProcess.Id);
		}
		catch { }

		try
		{
			if (SignalHandler != null)
				SignalHandler.Dispose();
		}
		catch { }
	}

	/// <summary>
	/// Returns whether the process was wrapped with the break agent.
	/// </summary>
	public bool IsEmpty => ProcessIsRemote;

	public string CommandLine => ChildProcess.StartInfo.FileName + " " + ChildProcess.StartInfo.Arguments;

	/// <summary>
	/// Blocks until the process exits. A subclass may also wait for its readers.
	/// </summary>
	public virtual void Reset()
	{
		ChildProcess.WaitForExit();
	}

	/// <summary>
	/// Only changes StartInfo, so it affects the process only if called before Start.
	/// </summary>
	public void RestoreConsoleWindow()
	{
		ChildProcess.StartInfo.RedirectStandardError = false;
		ChildProcess.StartInfo.RedirectStandardInput = false;
		ChildProcess.StartInfo.RedirectStandardOutput = false;
		ChildProcess.StartInfo.CreateNoWindow = false;
		ChildProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
	}

	[Flags]
	public enum ProcessOptions
	{
		None = 0,
		Background = 1,
		UseJob = 2,
	}
}
