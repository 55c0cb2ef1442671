/*
 * Wraps the Win32 named-pipe API to give running instances a local request channel. NativePipe
 * holds the P/Invoke calls and turns failures into exceptions. PipeServer keeps one waiting
 * instance and hands each connected instance to a callback on its own thread; PipeListener wraps
 * that instance in a PipeStream. PipeUtilities names a process's pipe after a prefix and the
 * process id, and finds other processes' pipes by listing the pipe namespace. PipeEnumerator turns
 * each found pipe into a PipeSession that sends one text line and reads one line back.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Win32 named pipe functions used by the pipe server and its clients.
/// </summary>
public class NativePipe
{
	const uint GenericRead = 0x80000000;
	const uint GenericWrite = 0x40000000;
	const int InvalidHandleValue = -1;

	const uint FileFlagOverlapped = 0x40000000;
	const uint OpenExisting = 3;
	const uint NoSharing = 0;
	const uint PipeMessageMode = 0x00000006; // PIPE_TYPE_MESSAGE | PIPE_READMODE_MESSAGE
	const uint UnlimitedInstances = 255;
	const uint WaitForever = 0xffffffff;
	const ulong ErrorPipeConnected = 535; //ERROR_PIPE_CONNECTED -- See WinError.h
	const ulong ErrorIoPending = 997; //ERROR_IO_PENDING -- See WinError.h
	const int ErrorPipeBusy = 231; //ERROR_PIPE_BUSY -- See WinError.h

	/// <summary>
	/// A failed read or write throws Win32Exception; NativeErrorCode equals this value when the
	/// other end has closed the pipe.
	/// </summary>
	public const int ErrorBrokenPipe = 109;

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern IntPtr CreateFile(
	   String pipeName,
	   uint dwDesiredAccess,
	   uint dwShareMode,
	   IntPtr lpSecurityAttributes,
	   uint dwCreationDisposition,
	   uint dwFlagsAndAttributes,
	   IntPtr hTemplate);

	// https://msdn.microsoft.com/en-us/library/windows/desktop/aa365800(v=vs.85).aspx
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool WaitNamedPipe(
	   String pipeName,
	   int dwTimeout);

	// https://msdn.microsoft.com/en-us/library/windows/desktop/aa365150(v=vs.85).aspx
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern IntPtr CreateNamedPipe(
	   String pipeName,
	   uint dwOpenMode,
	   uint dwPipeMode,
	   uint nMaxInstances,
	   uint nOutBufferSize,
	   uint nInBufferSize,
	   uint nDefaultTimeOut,
	   IntPtr lpSecurityAttributes);

	// https://msdn.microsoft.com/en-us/library/windows/desktop/aa365146(v=vs.85).aspx
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool ConnectNamedPipe(
	   IntPtr hNamedPipe,
	   IntPtr lpOverlapped
	   );

	// https://msdn.microsoft.com/en-us/library/windows/desktop/aa365467(v=vs.85).aspx
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool ReadFile(
	   IntPtr hFile,
	   byte[] lpBuffer,
	   uint nNumberOfBytesToRead,
	   ref uint lpNumberOfBytesRead,
	   IntPtr lpOverlapped
	   );

	// https://msdn.microsoft.com/en-us/library/windows/desktop/aa365747(v=vs.85).aspx
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool WriteFile(
	   IntPtr hFile,
	   byte[] lpBuffer,
	   uint nNumberOfBytesToWrite,
	   ref uint lpNumberOfBytesWritten,
	   IntPtr lpOverlapped
	   );

	// https://msdn.microsoft.com/en-us/library/windows/desktop/ms724211(v=vs.85).aspx
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool CloseHandle(
	   IntPtr hHandle);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool DeleteFile(string fileName);

	/// <summary>
	/// CreateFile and CreateNamedPipe report failure with INVALID_HANDLE_VALUE (-1), not with a
	/// zero handle.
	/// </summary>
	static bool IsInvalidHandle(IntPtr handle)
	{
		return ((int)handle) == InvalidHandleValue;
	}

	public static IntPtr CreateServerPipe(string pipeName, PipeDirection direction, bool messageMode)
	{
		var fullPipeName = @"\\.\pipe\" + pipeName;

		var winPipeMode = messageMode ? PipeMessageMode : 0;

		// The PipeDirection value is passed straight in as the open mode. The output buffer is 0,
		// the input buffer is 1024, the default wait is infinite, and up to 255 instances are
		// allowed.
		var pipeHandle = CreateNamedPipe(fullPipeName, (uint)direction, winPipeMode, UnlimitedInstances /*Max instances*/, 0, 1024, WaitForever, IntPtr.Zero);

		if (IsInvalidHandle(pipeHandle))
		{
			var lastError = Marshal.GetLastWin32Error();
			throw new Win32Exception(lastError, $"CreateNamedPipe failed, win32 error code {lastError}, pipename '{pipeName}' ");
		}

		return pipeHandle;
	}

	public class PipeServerUnavailableException : Exception
	{
		public PipeServerUnavailableException() : base("Pipe server not available")
		{

		}
	}

	/// <summary>
	/// Names found by FindPipes already start with \\.\pipe and are kept as they are; short names
	/// get that prefix added.
	/// </summary>
	public static IntPtr OpenPipe(string pipeName, FileAccess direction, int connectTimeout, bool overlapped = false)
	{
		var fullPipeName = @"\\.\pipe\" + pipeName;

		if (pipeName.StartsWith(@"\\.\pipe")) fullPipeName = pipeName;

		uint flags = 0;
		// FileAccess.Read is 1, Write is 2 and ReadWrite is 3, so ReadWrite gets both generic
		// rights.
		if (((int)direction & (int)FileAccess.Read) > 0)
		{
			flags |= GenericRead;  // Read access
		}
		if (((int)direction & (int)FileAccess.Write) > 0)
		{
			flags |= GenericWrite;  // Write access
		}

		uint fileFlags = 0;
		// Only OpenFileStream asks for overlapped mode; ReadPipe and WritePipe pass no OVERLAPPED
		// and need a handle opened without it.
		if (overlapped)
			fileFlags = FileFlagOverlapped;

		var timer = DateTime.Now;

		for (; ; )
		{
			// Success returns the handle at once. Only a busy pipe, where every server instance is
			// taken, is retried; any other error falls through to PipeServerUnavailableException.
			var handle = CreateFile(fullPipeName, flags, NoSharing, IntPtr.Zero, OpenExisting, fileFlags, IntPtr.Zero);

			if (!IsInvalidHandle(handle))
			{
				return handle;
			}
			else if (Marshal.GetLastWin32Error() != ErrorPipeBusy)
			{
				break;
			}

			// WaitNamedPipe gets the rest of the budget: connectTimeout 1000 with 300 ms already
			// spent waits up to 700 ms, then CreateFile is tried again.
			var timePassedInMsec = (int)((DateTime.Now - timer).TotalMilliseconds);
			if (timePassedInMsec >= connectTimeout || !WaitNamedPipe(fullPipeName, connectTimeout - timePassedInMsec))
				break;
		}
		throw new PipeServerUnavailableException();
	}

	public static void ReleaseHandle(IntPtr handle)
	{
		CloseHandle(handle);
	}

	public static void ConnectServerPipe(IntPtr pipeHandle)
	{
		if (!ConnectNamedPipe(pipeHandle, IntPtr.Zero)) {
			var lastError = Marshal.GetLastWin32Error();

			// ERROR_PIPE_CONNECTED means a client connected between creation and this call, so the
			// pipe is already usable; ERROR_IO_PENDING is also accepted as success.
			if ((ulong)lastError == ErrorPipeConnected || (ulong)lastError == ErrorIoPending)
				return;

			throw new Win32Exception(lastError, $"ConnectNamedPipe failed, win32 error code {lastError}");
		}
	}

	/// <summary>
	/// The write is synchronous and returns the byte count; a failure becomes a Win32Exception
	/// carrying the error code.
	/// </summary>
	public static uint WritePipe(IntPtr handle, byte[] buffer, int count)
	{
		uint bytesWritten = 0;

		if (!WriteFile(handle, buffer, (uint)count, ref bytesWritten, IntPtr.Zero))
		{
			var lastError = Marshal.GetLastWin32Error();
			throw new Win32Exception(lastError, $"WriteFile failed, win32 error code {lastError}");
		}

		return bytesWritten;
	}

	/// <summary>
	/// The read blocks until data arrives; a success with 0 bytes returns 0, which
	/// BufferedPipeReader passes up as end of data.
	/// </summary>
	public static uint ReadPipe(IntPtr handle, byte[] buffer, int count)
	{
		uint bytesRead = 0;

		if (!ReadFile(handle, buffer, (uint)count, ref bytesRead, IntPtr.Zero))
		{
			var lastError = Marshal.GetLastWin32Error();
			throw new Win32Exception(lastError, $"ReadFile failed, win32 error code {lastError}");
		}

		return bytesRead;
	}

	public enum PipeDirection
	{
		/// <summary>
		/// These values double as CreateNamedPipe open-mode flags.
		/// </summary>
		In = 1,    // PIPE_ACCESS_INBOUND
		Out = 2,   // PIPE_ACCESS_OUTBOUND
		InOut = 3  // PIPE_ACCESS_DUPLEX
	}
}

public class PipeListener : IDisposable
{
	readonly System.IDisposable server;
	public readonly PipeName Pipe;

	public PipeListener(PipeName remotingID, System.Action<Stream> callback)
	{
		Pipe = remotingID;
		// The false reaches CreateServerPipe as messageMode, so these pipes carry a byte stream,
		// which suits the line-based reader and writer in PipeSession.
		server = new PipeServer(remotingID.Value, d => callback(new PipeStream(d)), false);
	}

	public void Dispose()
	{
		server.Dispose();
	}
}

/// <summary>
/// Identifies a named pipe used for talking to a running instance.
/// </summary>
[Serializable]
public struct PipeName
{
	public readonly string Value;
	public const string TempDirectory = "/tmp";

	PipeName(string id)
	{
		Value = id;
	}

	public static PipeName Create(string id)
	{
		return new PipeName(id);
	}

	/// <summary>
	/// For example, MelriLorRemote_42 becomes \\.\pipe\MelriLorRemote_42.
	/// </summary>
	public string ToPipePath()
	{
		return @"\\.\pipe\" + Value;
	}

	public override string ToString()
	{
		return Value;
	}
}

/// <summary>
/// Each connection is served on its own thread, while a fresh instance keeps waiting for the next
/// client.
/// </summary>
public class PipeServer : IDisposable
{
	/// <summary>
	/// When true, the connected instance is closed as soon as the callback returns.
	/// </summary>
	public bool DisposeReplaced = true;

	System.Action<PipeHandle> newConnectionCreated;
	protected ServerPipe currentPipe;
	protected string pipeName;
	bool disposed;
	readonly bool allowMultipleInstances;

	public PipeServer(string pipeName, System.Action<PipeHandle> newConnectionCreated, bool allowMultipleInstances)
	{
		this.pipeName = pipeName;
		this.newConnectionCreated = newConnectionCreated;
		this.allowMultipleInstances = allowMultipleInstances;

		// The first instance is created on the calling thread, so a creation error throws from the
		// constructor; later instances are created by listener threads.
		currentPipe = ServerPipe.Create(this.pipeName, NativePipe.PipeDirection.InOut, allowMultipleInstances);
		new Thread(ListenLoop).Start();
	}

	protected void ListenLoop()
	{
		var listening = false;
		try
		{
			Thread.CurrentThread.Name = "Server thread";
			// This blocks until a client connects; Dispose wakes it by connecting a client of its
			// own.
			currentPipe.WaitForClient();

			if (disposed)
				return;

			// A fresh instance replaces the connected one first, so another client can connect
			// while the callback runs; current is the instance now tied to this client.
			var current = Interlocked.Exchange(ref currentPipe, ServerPipe.Create(pipeName, NativePipe.PipeDirection.InOut, allowMultipleInstances));
			try
			{
				// The successor thread waits on the fresh instance. listening records that it
				// exists, so the catch below does not start a second one.
				new Thread(ListenLoop).Start();
				listening = true;
				if (newConnectionCreated != null)
					newConnectionCreated(current);
			}
			finally
			{
				// Because of this close, the callback has to finish all I/O on its stream before
				// it returns.
				if (DisposeReplaced)
					current?.Dispose();
			}
		}
		catch
		{
			// expected exception when the last instance of this pipe closes
			if (!disposed && !listening)
			{
				try
				{
					// If a failure comes before a successor has started, a new instance replaces
					// and disposes the current one, and a new listener thread starts; if that also
					// fails, listening stops.
					Interlocked.Exchange(ref currentPipe, ServerPipe.Create(pipeName, NativePipe.PipeDirection.InOut, allowMultipleInstances))?.Dispose();
					new Thread(ListenLoop).Start();
				}
				catch
				{
				}
			}
		}
	}

	public void Dispose()
	{
		// disposed is set before the dummy connection so that the thread woken by it returns at
		// the disposed check instead of creating another instance.
		disposed = true;
		// To ensure pipe stream unblocks, we connect to it...
		try
		{
			// This connect fails when no instance is waiting, and the error is ignored.
			using (var newClient = ClientPipe.Open(pipeName, FileAccess.ReadWrite, 1000))	{ }
		}
		catch
		{
		}

		// This closes the waiting instance; connected instances handed to callbacks are closed by
		// ListenLoop.
		currentPipe?.Close();
	}
}

public class PipeEnumerator
{
	public class PipeSession : IDisposable
	{
		System.IO.StreamReader reader;
		System.IO.StreamWriter writer;
		System.IO.Stream stream;
		/// <summary>
		/// The reader and writer share one stream. AutoFlush sends each request at once; otherwise
		/// Request would wait for a reply to text still held in the writer's buffer.
		/// </summary>
		public PipeSession(System.IO.Stream pipe) { stream = pipe; reader = new System.IO.StreamReader(pipe); writer = new System.IO.StreamWriter(pipe) { AutoFlush = true }; }
		public void Dispose() { stream.Dispose(); }
		/// <summary>
		/// Each call writes one line and blocks for one reply line; ReadLine gives null if the
		/// server closes first. App treats replies starting with '+' as success.
		/// </summary>
		public string Request(string request)
		{
			writer.WriteLine(request);
			return reader.ReadLine();
		}
	}

	public class PipeInfo
	{
		IPipeStreamProvider provider;
		public PipeInfo(IPipeStreamProvider pipe) { provider = pipe; }
		/// <summary>
		/// Each call opens a new pipe connection, and the returned session belongs to the caller.
		/// </summary>
		public PipeSession Connect() => new PipeSession(provider.OpenStream());

		public override string ToString() => provider.ToString();
	}

	/// <summary>
	/// This is a snapshot of pipes present at call time; the pipe of a process that has since
	/// exited makes Connect throw.
	/// </summary>
	public static PipeInfo[] FindInstances(string pipePrefix) => PipeUtilities.FindPipes(pipePrefix).Select(p => new PipeInfo(p)).ToArray();
}

/// <summary>
/// Creates listening pipes for the current process and finds the pipes of other processes.
/// </summary>
public static class PipeUtilities
{
	/// <summary>
	/// The pipe name is prefix_pid, such as MelriLorRemote_1234, which FindPipes matches by prefix
	/// plus underscore. A null prefix starts no listener and returns null.
	/// </summary>
	public static System.IDisposable StartListener(string pipePrefix, System.Action<System.IO.Stream> f)
	{
		if (pipePrefix == null)
			return null;
		return new PipeListener(PipeName.Create(pipePrefix + "_" + Process.GetCurrentProcess().Id),
			f);
	}

	public static IPipeStreamProvider[] FindPipes(string filter)
	{
		// Matching is case-insensitive and needs the underscore, so the filter 'A' matches 'A_10'
		// but not 'AB_10'.
		var pipes = System.IO.Directory.GetFiles(@"\\.\pipe").Where(s => s.StartsWith(@"\\.\pipe\" + filter + "_", StringComparison.OrdinalIgnoreCase));
		return pipes.Select(p => new DirectoryPipe(p)).ToArray<IPipeStreamProvider>();
	}

	class DirectoryPipe : IPipeStreamProvider
	{
		string path;
		public DirectoryPipe(string p) => path = p;
		/// <summary>
		/// Each call opens a new read-write client connection with a one-second connect budget.
		/// </summary>
		public Stream OpenStream() => new PipeStream(ClientPipe.Open(path, FileAccess.ReadWrite, 1000));
		/// <summary>
		/// This gives the pipe name without \\.\pipe\, the form that --rpc compares against an
		/// instance id.
		/// </summary>
		public override string ToString() => Path.GetFileName(path);
	}
}
