/*
 * Wraps Win32 named pipes for synchronous byte transfer. NativePipeMethods calls kernel32 to
 * create, open, connect, read and write pipe handles, turning failures into Win32Exception.
 * PipeHandle owns one raw handle, and PipeServer and PipeClient create or open that handle by name
 * under \\.\pipe\. PipeStream and BufferedPipeReader put a Stream and a buffered reader over a
 * handle. PipeListener keeps one server instance waiting: each connected instance is swapped for a
 * fresh one, a new thread starts waiting on that, and the callback receives the connected handle.
 */
using System;
using System.IO;

public class PipeStream : Stream
{
    private readonly PipeHandle m_Pipe;

    public PipeStream(PipeHandle aPipe)
    {
        m_Pipe = aPipe;
    }

    public override bool CanRead
    {
        get { return true; }
    }

    public override bool CanSeek
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get { return true; }
    }

    public override long Length
    {
        get { throw new NotSupportedException(); }
    }

    public override long Position
    {
        get { throw new NotSupportedException(); }
        set { throw new NotSupportedException(); }
    }

    public override void Flush()
    {
    }

    /// <summary>
    /// The native read fills from the start of the array, so a nonzero offset reads into a
    /// temporary array and copies. With offset 10, count 50 and 20 bytes read, the bytes land at
    /// 10..29 and 20 is returned.
    /// </summary>
    public override int Read(byte[] aBuffer, int aOffset, int aCount)
    {
        if (aOffset == 0)
            return m_Pipe.Read(aBuffer, aCount);
        else
        {
            byte[] aBuffer2 = new byte[aCount];
            int aNumRead = m_Pipe.Read(aBuffer2, aCount);
            Array.Copy(aBuffer2, 0, aBuffer, aOffset, aNumRead);
            return aNumRead;
        }
    }

    public override long Seek(long aOffset, SeekOrigin aOrigin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long aValue)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Loops until every byte is written, since WriteFile may accept fewer. After a partial write
    /// the offset is nonzero, so the rest goes through the temporary copy: 100 bytes at offset 0
    /// with 60 accepted leaves 40, which are copied from index 60 and sent next.
    /// </summary>
    public override void Write(byte[] aBuffer, int aOffset, int aCount)
    {
        byte[] aBuffer2 = null;
        while (aCount > 0)
        {
            int aNumWritten;
            if (aOffset == 0)
            {
                aNumWritten = m_Pipe.Write(aBuffer, aCount);
            }
            else
            {
                if (aBuffer2 == null)
                    aBuffer2 = new byte[aCount];
                Array.Copy(aBuffer, aOffset, aBuffer2, 0, aCount);
                aNumWritten = m_Pipe.Write(aBuffer2, aCount);
            }

            // Failures already surface as Win32Exception from WriteBytes; this check covers a
            // successful write of zero bytes.
            if (aNumWritten == 0)
                throw new IOException("Failed to write to a named pipe");

            aOffset += aNumWritten;
            aCount -= aNumWritten;
        }
    }

    public override void Close()
    {
        m_Pipe.Close();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        m_Pipe.Dispose();
    }
}

public class PipeHandle : IDisposable
{
    /// <summary>
    /// Set to zero once Close has passed it to CloseHandle.
    /// </summary>
    protected IntPtr handle = IntPtr.Zero;

    public PipeHandle(IntPtr aHandle)
    {
        handle = aHandle;
    }

    public int Write(byte[] aBuffer, int aCount)
    {
        return (int) NativePipeMethods.WriteBytes(handle, aBuffer, aCount);
    }

    public int Read(byte[] aBuffer, int aCount)
    {
        return (int) NativePipeMethods.ReadBytes(handle, aBuffer, aCount);
    }

    public void Close()
    {
        NativePipeMethods.CloseHandleSafe(handle);
        handle = IntPtr.Zero;
    }

    public void Dispose()
    {
        Close();
    }
}

public class BufferedPipeReader : IDisposable
{
    private readonly PipeHandle m_Pipe;

    /// <summary>
    /// The unread bytes in m_Buffer are the m_Available bytes starting at m_ReadOffset. A refill
    /// replaces the buffer contents from index zero.
    /// </summary>
    private int m_ReadOffset = 0;
    private int m_Available = 0;
    private byte[] m_Buffer = new byte[1024];

    public BufferedPipeReader(PipeHandle aStream)
    {
        m_Pipe = aStream;
    }

    /// <summary>
    /// Serves buffered bytes first, then refills from the pipe. Without aKeepReading, at most one
    /// pipe read happens per call; with it, reads continue until aCount is met or the pipe returns
    /// zero or less. With 300 bytes buffered, a request of 1000 and a refill of 200, the call
    /// returns 500 without aKeepReading. If nothing was copied, the pipe's own result is returned.
    /// </summary>
    public int ReadBuffered(byte[] aBuffer, int aOffset, int aCount, bool aKeepReading)
    {
        int remainingCount = aCount;
        bool aReadDone = false;
        int aTotalNumRead = 0;
        while (true)
        {
            int n = Math.Min(m_Available, remainingCount);
            if (n != 0)
            {
                Array.Copy(m_Buffer, m_ReadOffset, aBuffer, aOffset, n);
                aTotalNumRead += n;
                aOffset += n;
                remainingCount -= n;
                m_ReadOffset += n;
                m_Available -= n;
            }

            if (remainingCount == 0)
                return aTotalNumRead;

            if (aReadDone && !aKeepReading)
                return aTotalNumRead;

            // Safe to reset: reaching here means the copy above used up m_Available, which was
            // smaller than the remaining count.
            m_ReadOffset = 0;
            int r = m_Pipe.Read(m_Buffer, m_Buffer.Length);
            m_Available = Math.Max(r, 0);

            if (r <= 0)
                return aTotalNumRead == 0 ? r : aTotalNumRead;

            aReadDone = true;
        }
    }

    public void Dispose()
    {
        if (m_Pipe != null)
            m_Pipe.Dispose();
    }
}

public class PipeServer : PipeHandle
{
    public PipeServer(IntPtr aHandle) : base(aHandle) { }

    public static PipeServer CreateServer(string aPipeName, NativePipeMethods.PipeMode aDirection, bool aMessageMode = true)
    {
        return new PipeServer(NativePipeMethods.CreateServerHandle(aPipeName, aDirection, aMessageMode));
    }

    /// <summary>
    /// The handle was created without the overlapped flag, so this blocks the calling thread until
    /// a client connects.
    /// </summary>
    public void WaitForConnection()
    {
        NativePipeMethods.ConnectServerHandle(handle);
    }
}

public class PipeClient : PipeHandle
{
    public PipeClient(IntPtr aHandle) : base(aHandle) { }

    public static PipeClient Connect(string aPipeName, FileAccess aAccessFlags, int aTimeout = 1000)
    {
        return new PipeClient(NativePipeMethods.OpenClientHandle(aPipeName, aAccessFlags, aTimeout, false));
    }

    /// <summary>
    /// Opens the client handle with the overlapped flag and wraps it in an asynchronous FileStream
    /// with a 64 KiB buffer. The SafeFileHandle owns the handle and closes it with the stream.
    /// </summary>
    public static FileStream OpenFileStream(string aPipeName, FileAccess aAccessFlags, int aTimeout = 1000)
    {
        IntPtr h = NativePipeMethods.OpenClientHandle(aPipeName, aAccessFlags, aTimeout, true);
        return new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(h, true), aAccessFlags, 0x10000, true);
    }
}

public class NativePipeMethods
{
    const uint GENERIC_READ = (0x80000000);
    const uint GENERIC_WRITE = (0x40000000);

    const int INVALID_HANDLE_VALUE = -1;

    const uint OPEN_EXISTING = 3;
    const uint FILE_FLAG_OVERLAPPED = 0x40000000;

    /// <summary>
    /// Values match the Win32 inbound, outbound and duplex pipe access modes and are passed
    /// straight through as the open mode.
    /// </summary>
    public enum PipeMode : int { PipeInbound = 1, PipeOutbound = 2, PipeDuplex = 3 }

    const uint PIPE_TYPE_MESSAGE = 0x00000004;
    const uint PIPE_READMODE_BYTE = 0x00000000;
    const uint PIPE_READMODE_MESSAGE = 0x00000002;
    const uint PIPE_WAIT = 0x00000000;
    const uint PIPE_UNLIMITED_INSTANCES = 255;

    // Constants for GetLastWin32Error
    const uint ERROR_PIPE_CONNECTED = 0x217;
    const uint ERROR_IO_PENDING = 997;
    const int ERROR_PIPE_BUSY = 0xE7;
    const int ERROR_MORE_DATA = 234;
    public const int ErrorBrokenPipe = 109;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateFile(string lpFilename, uint dwDesiredAccess,
      uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition,
      uint dwFlagsAndAttributes, IntPtr hTemplateFile);


    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WaitNamedPipe(string name, int timeout);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateNamedPipe(string lpName,
    uint dwOpenMode, uint dwPipeMode, uint nMaxInstances,
    uint nOutBufferSize, uint nInBufferSize,
    uint nDefaultTimeOut, IntPtr lpSecurityAttributes);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ConnectNamedPipe(IntPtr hPipe, IntPtr lpOverlapped);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadFile(IntPtr hFile, byte[] aBuffer,
      uint aToRead, ref uint aNumRead, IntPtr lpOverlapped);


    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteFile(IntPtr aHandle, byte[] aBuffer,
        uint aToWrite, ref uint aNumWritten, IntPtr aOverlapped);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr hObject);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeleteFile(string s);

    static bool IsBadPipeHandle(IntPtr aHandle)
    {
        return aHandle == (IntPtr)(INVALID_HANDLE_VALUE);
    }

    public class PipeUnavailableException : Exception
    {
        public PipeUnavailableException() : base("Pipe server not available") { }
    }

    public static IntPtr CreateServerHandle(string aName, PipeMode aDirection, bool aMessageMode)
    {
        string aFullName = @"\\.\pipe\" + aName;

        uint dwPipeMode;
        if (aMessageMode)
            dwPipeMode = PIPE_TYPE_MESSAGE | PIPE_READMODE_MESSAGE;
        else
            dwPipeMode = PIPE_READMODE_BYTE | PIPE_WAIT;

        // Allows up to 255 instances (unlimited), with an output buffer size of 0, a 1024-byte
        // input buffer and UInt32.MaxValue as the default timeout. Message mode makes writes and
        // reads whole messages; byte mode uses blocking waits.
        IntPtr aHandle = CreateNamedPipe(aFullName, (uint)aDirection, dwPipeMode, PIPE_UNLIMITED_INSTANCES, 0, 1024, UInt32.MaxValue, IntPtr.Zero);
        if (IsBadPipeHandle(aHandle))
        {
            int gle = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(gle, string.Format("CreateNamedPipe failed, win32 error code {0}, pipename '{1}' ", gle, aName));
        }
        return aHandle;
    }

    public static IntPtr OpenClientHandle(string pipeName, FileAccess aAccessFlags, int timeout, bool aOverlapped = false)
    {
        // A name that already starts with the pipe prefix is used unchanged.
        string pipeFullName = @"\\.\pipe\" + pipeName;
        if (pipeName.StartsWith(@"\\.\pipe"))
            pipeFullName = pipeName;

        uint dwDesiredAccess = 0;

        if ((aAccessFlags & FileAccess.Read) > 0)
            dwDesiredAccess |= GENERIC_READ;
        if ((aAccessFlags & FileAccess.Write) > 0)
            dwDesiredAccess |= GENERIC_WRITE;

        uint dwFlagsAndAttributes = 0;
        if (aOverlapped)
            dwFlagsAndAttributes = FILE_FLAG_OVERLAPPED;
        DateTime aStart = DateTime.Now;

        // Retries while the pipe is busy. Any other error, elapsed time reaching the timeout, or a
        // failed wait ends with PipeUnavailableException. aTimeoutLeft holds elapsed milliseconds,
        // so with a 1000 ms timeout and 300 elapsed, WaitNamedPipe waits up to 700.
        while (true)
        {
            IntPtr aHandle = CreateFile(pipeFullName, dwDesiredAccess, 0, IntPtr.Zero, OPEN_EXISTING, dwFlagsAndAttributes, IntPtr.Zero);
            if (!IsBadPipeHandle(aHandle))
                return aHandle;

            if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() != ERROR_PIPE_BUSY)
                break;

            int aTimeoutLeft = (int)(DateTime.Now - aStart).TotalMilliseconds;
            if (aTimeoutLeft >= timeout)
                break;
            if (!WaitNamedPipe(pipeFullName, timeout - aTimeoutLeft))
                break;
        }
        throw new PipeUnavailableException();
    }

    public static void CloseHandleSafe(IntPtr aHandle)
    {
        CloseHandle(aHandle);
    }

    public static void ConnectServerHandle(IntPtr aHandle)
    {
        if (!ConnectNamedPipe(aHandle, IntPtr.Zero))
        {
            int aLastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            // The client is already connected, or the connection completes asynchronously
            if (aLastError == ERROR_PIPE_CONNECTED || aLastError == ERROR_IO_PENDING)
                return;
            throw new System.ComponentModel.Win32Exception(aLastError, string.Format("ConnectNamedPipe failed, win32 error code {0}", aLastError));
        }
    }

    public static uint WriteBytes(IntPtr aHandle, byte[] aBuffer, int aCount)
    {
        uint dwWritten = 0;
        if (!WriteFile(aHandle, aBuffer, (uint)aCount, ref dwWritten, IntPtr.Zero))
        {
            int aLastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(aLastError, string.Format("WriteFile failed, win32 error code {0}", aLastError));
        }
        return dwWritten;
    }

    /// <summary>
    /// ERROR_MORE_DATA means a message was longer than the buffer; the bytes read are returned and
    /// the rest stays for the next read.
    /// </summary>
    public static uint ReadBytes(IntPtr aHandle, byte[] aBuffer, int aCount)
    {
        uint aBytesRead = 0;
        if (!ReadFile(aHandle, aBuffer, (uint)aCount, ref aBytesRead, IntPtr.Zero))
        {
            int aLastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (aLastError == ERROR_MORE_DATA)
                return aBytesRead;
            throw new System.ComponentModel.Win32Exception(aLastError, string.Format("ReadFile failed, win32 error code {0}", aLastError));
        }
        return aBytesRead;
    }
}

public class PipeListener : IDisposable
{
    private System.Action<PipeHandle> m_ClientHandler;
    protected PipeServer server;
    protected string pipeName;
    private bool m_Disposed = false;
    private readonly bool m_MessageMode;
    /// <summary>
    /// When true, the connected handle is disposed after the handler returns; when false, it stays
    /// open past that point.
    /// </summary>
    public bool disposeConnections = true;

    public PipeListener(string aPipeName, System.Action<PipeHandle> aHandler, bool aMessageMode)
    {
        pipeName = aPipeName;
        m_ClientHandler = aHandler;
        m_MessageMode = aMessageMode;
        server = PipeServer.CreateServer(pipeName, NativePipeMethods.PipeMode.PipeDuplex, aMessageMode);
        System.Threading.Thread aThread = new System.Threading.Thread(ServerLoop);
        aThread.Start();
    }

    /// <summary>
    /// Runs on its own thread for each waiting instance. After a connection it checks m_Disposed,
    /// swaps in a fresh server instance, and starts the next loop thread before calling the
    /// handler, so new clients can connect while this one is served. Any exception, including a
    /// failure to create the next instance, ends this thread silently.
    /// </summary>
    protected void ServerLoop()
    {
        try
        {
            System.Threading.Thread.CurrentThread.Name = "Server thread";
            server.WaitForConnection();
            if (m_Disposed)
                return;

            PipeServer aHandle = System.Threading.Interlocked.Exchange(ref server, PipeServer.CreateServer(pipeName, NativePipeMethods.PipeMode.PipeDuplex, m_MessageMode));
            try
            {
                System.Threading.Thread aThread = new System.Threading.Thread(ServerLoop);
                aThread.Start();

                if (m_ClientHandler != null)
                    m_ClientHandler(aHandle);
            }
            finally
            {
                if (disposeConnections)
                    aHandle?.Dispose();
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // Set before the wake-up connection, so the woken loop returns instead of creating another
        // instance.
        m_Disposed = true;
        try
        {
            // This will open the pipe and allow the thread waiting for connection to unblock
            using (PipeClient.Connect(pipeName, FileAccess.ReadWrite))
            {
            }
        }
        catch
        {
        }

        // Closes whichever instance is current; the woken loop returned without swapping it.
        if (server != null)
            server.Close();
    }
}
