/*
 * Xz codec that runs an external xz executable as a child process. Compression feeds data into the
 * process's stdin while a background thread copies stdout into the target stream. Decompression
 * works the other way round: a background thread feeds the source into stdin while Read pulls from
 * stdout. A failure on a copying thread is stored and rethrown, wrapped in
 * TargetInvocationException, on the next call. The compressor's Dispose closes stdin and waits for
 * xz under a CPU-use watchdog that uses kernel32's GetProcessTimes.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

public class XzCodec : ICompressor, IStreamOpener
{
	private readonly string xzExecutablePath;
	/// <summary>
	/// Milliseconds between the compressor's CPU checks, and the decompressor's single wait before
	/// it kills xz.
	/// </summary>
	const int WatchdogInterval = 5000;

	public XzCodec(string xzExecutablePath)
	{
		this.xzExecutablePath = xzExecutablePath;
		// Checking the path here makes a missing executable fail at construction rather than when
		// the first stream starts.
		if (!File.Exists(xzExecutablePath))
			throw new Exception("Missing " + xzExecutablePath);
	}

	public ArchiveFormat.DecompressorKind Kind => ArchiveFormat.DecompressorKind.Xz;

	public ICompressionWriter CreateWriter(Stream TargetStream)
	{
		return new XzCompressStream(this, TargetStream);
	}

	public IByteReader Open(Stream StreamToDecompress)
	{
		return new XzDecompressStream(this, StreamToDecompress);
	}

	class ExternalProcess
	{
		protected readonly Process process;
		public ExternalProcess(string executablePath, string arguments)
		{
			// All three standard streams are redirected. Stderr is read asynchronously, which
			// keeps the child from stalling on a full error pipe.
			process = Process.Start(new ProcessStartInfo()
			{
				FileName = executablePath,
				Arguments = arguments,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = false,
			});
			process.ErrorDataReceived += Process_ErrorDataReceived;
			process.BeginErrorReadLine();
		}

		private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null)
				OnErrorLine(e.Data);
		}

		/// <summary>
		/// Hook for error lines; neither stream class here overrides it, so stderr text is
		/// discarded.
		/// </summary>
		protected virtual void OnErrorLine(string Data)
		{
		}

		protected int ReadOutput(byte[] buffer, int offset, int count)
		{
			return process.StandardOutput.BaseStream.Read(buffer, offset, count);
		}
	}
	class XzCompressStream : ExternalProcess, ICompressionWriter, IBlockWriter, IDisposable
	{
		Stream TargetStream;
		Thread copyingThread;
		Exception thrownException;
		[DllImport("kernel32.dll", EntryPoint = "GetProcessTimes", SetLastError = true)]
		private static extern bool GetProcessTimes
		(
		 IntPtr handle,
		 out long creationTime,
		 out long exitTime,
		 out long kernelTime,
		 out long userTime
		);

		/// <summary>
		/// -z compresses, -9 sets the highest preset, -T0 uses one thread per core and -e selects
		/// extreme mode. The output thread starts at once so stdout is drained while the caller
		/// writes stdin; otherwise xz could block on a full stdout, and WriteBlock would hang.
		/// </summary>
		public XzCompressStream(XzCodec Settings, Stream TargetStream) : base(Settings.xzExecutablePath, "-z -9 -T0 -e")
		{
			this.TargetStream = TargetStream;
			copyingThread = new Thread(CopyOutput);
			copyingThread.Start();
		}

		void CopyOutput()
		{
			try	//In case our parent comstringTable does not execute succesfully, we may not have any data at the stdout of the process
			{
				// Copies until xz closes stdout. The exception is stored, not thrown, because it
				// occurs on a worker thread; the caller's thread reports it.
				CopyProgress.CopyTo(process.StandardOutput.BaseStream, TargetStream, null, long.MaxValue);
			}
			catch (Exception ex)
			{
				thrownException = ex;
			}
		}
		public void Dispose()
		{
			// Closing stdin signals end of input, so xz can finish and exit.
			process.StandardInput.Close();

			double minCompressionSpeed = 0.25;

			bool processKilled = false;
			long prevUsedCPUCycles = 0;
			long prevWatchTimestamp = 0;
			// Each wait that times out samples the process's kernel plus user time. Both that and
			// DateTime.ToFileTime use 100 ns ticks, so the ratio is CPU time per wall time. The
			// first sample only sets a baseline. Over 5 s (50,000,000 ticks), a CPU increase of
			// 10,000,000 ticks gives 0.2, which is below 0.25, so xz is killed. With -T0 the ratio
			// can exceed 1. After a kill the loop goes on until the exit is seen.
			while (!process.WaitForExit(WatchdogInterval))
			{
				long creationTime, exitTime, kernelTime, userTime;
				GetProcessTimes(process.Handle, out creationTime, out exitTime, out kernelTime, out userTime);
				var curCPUCycles = kernelTime + userTime;
				var watchTimestamp = DateTime.Now.ToFileTime();
				if (prevUsedCPUCycles > 0)
				{
					var watchTimeDelta = watchTimestamp - prevWatchTimestamp;
					if ((curCPUCycles - prevUsedCPUCycles) / (double)watchTimeDelta < minCompressionSpeed)
					{
						process.Kill();
						processKilled = true;
					}
				}
				prevUsedCPUCycles = curCPUCycles;
				prevWatchTimestamp = watchTimestamp;
			}
			// Joining before checking the exit code ensures all output has reached TargetStream,
			// and a copy failure is reported ahead of an exit error.
			copyingThread.Join();
			if (thrownException != null)
				throw new TargetInvocationException(thrownException);

			if (processKilled || process.ExitCode != 0)
				throw new Exception("xz executable exited with an error");
		}

		public void WriteBlock(byte[] buffer, int offset, int count)
		{
			// Reports an earlier copy failure before sending more input.
			if (thrownException != null)
				throw new TargetInvocationException(thrownException);
			process.StandardInput.BaseStream.Write(buffer, offset, count);
		}
	}

	class XzDecompressStream : ExternalProcess, IByteReader, IDisposable
	{
		Stream SourceStream;
		Thread copyingThread;
		Exception thrownException;
		/// <summary>
		/// -d decompresses. The input thread feeds the source to stdin and closes it at the end so
		/// xz sees end of input. The copy length comes from SourceStream.Length, so the source must
		/// support Length.
		/// </summary>
		public XzDecompressStream(XzCodec Settings, Stream StreamToDecompress) : base(Settings.xzExecutablePath, "-d")
		{
			this.SourceStream = StreamToDecompress;
			copyingThread = new Thread(CopyInput);
			copyingThread.Start();
		}

		void CopyInput()
		{
			try
			{
				CopyProgress.CopyTo(SourceStream, process.StandardInput.BaseStream, null, SourceStream.Length);
				process.StandardInput.Close();
			}
			catch (Exception ex)
			{
				thrownException = ex;
			}
		}
		public void Dispose()
		{
			// Closes stdout and waits for the input thread, then gives xz one watchdog interval to
			// exit before killing it.
			process.StandardOutput.Close();
			copyingThread.Join();
			if (!process.WaitForExit(WatchdogInterval))
				process.Kill();
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			if (thrownException != null)
				throw new TargetInvocationException(thrownException);
			int read = StreamHelper.ReadFully(process.StandardOutput.BaseStream, buffer, offset, count);
			// Output ends only when xz stops, so a short read is where a failed run shows.
			if (read < count)
			{
				// After a short read, waits for the input thread and for xz so that the exit code
				// and any copy failure are known. If neither is an error, the short count is
				// returned as the end of data.
				copyingThread.Join();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new Exception("xz executable exited with an error");
				if (thrownException != null)
					throw new TargetInvocationException(thrownException);
			}
			return read;
		}
	}
}
