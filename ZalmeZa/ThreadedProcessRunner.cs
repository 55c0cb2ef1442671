/*
 * Reads stdout and stderr synchronously on two threads of its own instead of through the base
 * class's line events, so each stream's lines arrive in order on that stream's thread. Reset waits
 * for the process and then for both readers, so every line has been delivered by the time it
 * returns.
 */
using System.Linq;
using System.Threading;
using ZalmeZa.Commands;
using System.IO;

/// <summary>
/// A process runner that reads the process output on dedicated threads
/// </summary>
public class ThreadedProcessRunner : ProcessRunner
{
	Thread stdoutReader, stderrReader;
	public ThreadedProcessRunner(CommandLineAction command, IProcessOutputListener consumer, string breakCommand = null, ProcessOptions flags = ProcessOptions.UseJob, ProcessSignals.IProcessContext modifier = null)
		: base(command, consumer, breakCommand, flags, modifier)
	{
	}

	public ThreadedProcessRunner(string filename, string arguments, string currentDirectory, ModifiedEnvirionment environment, IProcessOutputListener consumer, string breakID = null, ProcessOptions flags = ProcessOptions.UseJob, ProcessSignals.IProcessContext modifier = null)
		: base(filename, arguments, currentDirectory, environment, consumer, breakID, flags, modifier, null)
	{
	}

	public ThreadedProcessRunner(CommandLineAction command, IProcessOutputListener consumer, string breakCommand, bool useCtrlBreak, ProcessSignals.IProcessContext modifier = null, bool detachable = true) : base(command, consumer, breakCommand, GetOptions(useCtrlBreak, detachable), modifier)
	{
	}

	public ThreadedProcessRunner(string filename, string arguments, string currentDirectory, ModifiedEnvirionment environment, IProcessOutputListener consumer, string breakCommand, bool useCtrlBreak, ProcessSignals.IProcessContext modifier = null) : base(filename, arguments, currentDirectory, environment, consumer, breakCommand, GetOptions(useCtrlBreak, true), modifier, null)
	{
	}

	/// <summary>
	/// useCtrlBreak adds Background and detachable adds UseJob, so (true, false) gives Background
	/// alone.
	/// </summary>
	static ProcessOptions GetOptions(bool useCtrlBreak, bool detachable)
	{
		ProcessOptions options = ProcessOptions.None;
		if (useCtrlBreak)
			options |= ProcessOptions.Background;
		if (detachable)
			options |= ProcessOptions.UseJob;
		return options;
	}

	/// <summary>
	/// Neither the base handlers nor the asynchronous readers are started, since a redirected
	/// stream can be read synchronously or asynchronously but not both ways.
	/// </summary>
	protected override void BeginReading()
	{
		stderrReader = new Thread(ReaderWorker);
		stdoutReader = new Thread(ReaderWorker);
		stderrReader.Start(new ReaderState() { reader = ChildProcess.StandardError, kind = OutputStreamKind.Error});
		stdoutReader.Start(new ReaderState() { reader = ChildProcess.StandardOutput, kind = OutputStreamKind.Normal});
	}

	/// <summary>
	/// Stops at the end of the stream. Listener exceptions are swallowed, so one failing line does
	/// not end the thread.
	/// </summary>
	void ReaderWorker(object argsAsObject)
	{
		var args = (ReaderState)argsAsObject;
		while (!args.reader.EndOfStream)
		{
			var line = args.reader.ReadLine();
			if (line == null)
				break;
			try
			{
				RaiseLineReceived(args.kind, line);
			}
			catch
			{ }
		}
	}

	/// <summary>
	/// Requires Start to have run, since that is where the reader threads are created.
	/// </summary>
	public override void Reset()
	{
		ChildProcess.WaitForExit();
		stderrReader.Join();
		stdoutReader.Join();
	}

	class ReaderState
	{
		public StreamReader reader;
		public OutputStreamKind kind;
	}

}
