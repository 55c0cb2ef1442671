/*
 * Wraps a native libssh2 session over a socket the caller has already connected, and runs nearly
 * every native call through InvokeWithRetry, because the session is switched to non-blocking mode.
 * A call that returns -37 is treated as blocked: the loop waits for the socket to become readable
 * and then tries again. Threads that block at the same time share one socket poll through
 * SocketWaiter, so one thread polls while the rest wait on its event. Authentication, channel
 * opening, command runs and scp or cat transfers are all built on these helpers. Channels register
 * through AddChannel and RemoveChannel, and Dispose frees the native session only once the last
 * channel has been removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public class SshSession : IDisposable
{
    /// <summary>
    /// Process-wide flag that Interlocked.Exchange sets to 1 in the first constructor. It is set
    /// before init runs, so no later constructor repeats the library init, even if the first
    /// attempt threw.
    /// </summary>
    private static int initialized;

    public readonly string Host;

    public readonly int Port;
 
    private string username;
    /// <summary>
    /// Assigned only by the authentication methods after they succeed, so it stays null until a
    /// login works.
    /// </summary>
    public string Username {
        get { return username; }
        private set {
            username = value;
        }
    }

    internal readonly ILogger2 Logger;
    /// <summary>
    /// Base for the seconds-since-creation stamp written in channel-open log lines.
    /// </summary>
    private readonly DateTime createdAt;
    public const int DefaultThrottleMs = 500;

    /// <summary>
    /// Socket supplied by the constructor's caller; its Handle goes to the handshake, the read
    /// waiter polls it, and Dispose closes it.
    /// </summary>
    protected Socket Connection = null;
    /// <summary>
    /// Native session pointer. Dispose frees it and sets it back to Zero, which keeps a second free
    /// from happening.
    /// </summary>
    protected IntPtr SessionHandle = IntPtr.Zero;

    public Func<string> RemoteRootProvider = null;
    /// <summary>
    /// Joins the provider's result, or "/tmp" when there is no provider or it returns null, with a
    /// single slash. For example, a null provider and "a.txt" give "/tmp/a.txt". The parts are not
    /// normalised, so a root of "/x/" yields "/x//a.txt".
    /// </summary>
    public string ResolvePath(string path)
    {
        return (RemoteRootProvider?.Invoke() ?? "/tmp") + "/" + path;
    }

    public readonly bool VerboseLogging = false;

    /// <summary>
    /// Passed to every ShellChannel that OpenChannel creates.
    /// </summary>
    protected bool RequestPty;
    /// <summary>
    /// When true, Download and Upload run remote cat commands on a plain session channel instead of
    /// using scp.
    /// </summary>
    public bool UseCat;
    public Anchor Shell;

    private const int ProfileFolderId = 40;
    /// <summary>
    /// Bit masks for the value returned by SessionBlockDirections, which InvokeOnce and
    /// InvokeWithRetry test.
    /// </summary>
    private const int BlockInbound = 1;
    private const int BlockOutbound = 2;
    private const int BlockBoth = 3;

    /// <summary>
    /// Stays 0 until the first disconnect and is then set to 1 by OnDisconnected, so the event is
    /// raised at most once.
    /// </summary>
    private int disconnectRaised;
    /// <summary>
    /// Set by Dispose while channels are still registered. When RemoveChannel takes the last one
    /// out, it sees this flag and finishes the Dispose.
    /// </summary>
    private bool disposeRequested;
    /// <summary>
    /// Written by RecordOperationStart and read by ApplyThrottle to work out how much of the
    /// minimum delay is left.
    /// </summary>
    private DateTime lastOperationStart;

    /// <summary>
    /// Used only by UserSshDirectory to find the profile folder.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
    private static extern bool SHGetSpecialFolderPath(IntPtr hwnd, [Out] StringBuilder pszPath, int nFolder, bool fCreate);

    /// <summary>
    /// Becomes SharedPoll's maximum number of one-second polls when a wait has no timeout. The
    /// default of 1 gives one poll per blocked attempt before the native call is tried again, and 0
    /// polls until the socket is readable.
    /// </summary>
    private uint pollInterval = 1;
    public uint PollInterval
    {
        get { return pollInterval; }
        set { pollInterval = value; }
    }

    /// <summary>
    /// A null command starts an interactive "shell" request and any other value starts an "exec" of
    /// that command. Only negative results count as failure.
    /// </summary>
    internal void RequestProcess(IntPtr channel, string command)
    {
        int rc;
        if (command == null)
            rc = InvokeWithRetry(() => Ssh2Interop.Api.ChannelProcessStartup(channel, "shell", "shell".Length, null, 0));
        else
            rc = InvokeWithRetry(() => Ssh2Interop.Api.ChannelProcessStartup(channel, "exec", "exec".Length, command, command.Length));
        if (rc < 0)
            throw new Libssh2Exception(rc);
    }

    /// <summary>
    /// Set to true whenever AddChannel or RemoveChannel changes the Channels list.
    /// </summary>
    protected bool ChannelsChanged = false;
    /// <summary>
    /// Serialises native calls on SessionHandle. InvokeWithRetry always takes waiterLock first and
    /// then this lock, never the other way round.
    /// </summary>
    private readonly object sessionLock = new object();

    /// <summary>
    /// The steps must run in order: one-time library init, session allocation, optional
    /// compression, non-blocking mode, then the handshake on the socket. Any failure throws, which
    /// leaves the object unusable.
    /// </summary>
    public SshSession(Socket socket, string host = null, int port = 22, bool compress = true, ILogger2 logger = null)
    {
        Host = host;
        Port = port;
        Logger = logger;
        createdAt = DateTime.Now;

        // The mutex name ends in the current process id, so it guards init within this process
        // only.
        initMutex.WaitOne(); 
        try
        {
            if (Interlocked.Exchange(ref initialized, 1) == 0)
                InitializeLibrary();
        }
        finally
        {
            initMutex.ReleaseMutex();
        }

        // Turns off Nagle batching so small SSH packets go out at once.
        socket.NoDelay = true;
        Connection = socket;
        SessionHandle = Ssh2Interop.Api.SessionInitEx(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (SessionHandle == IntPtr.Zero)
        {
            throw new Exception("Cannot allocate a LIBSSH2 session");
        }

        if (compress)
            Ssh2Interop.Api.SetSessionFlag(SessionHandle, Ssh2Interop.SessionFlag.Compress, 1);
        // Every later native call can now return -37 instead of blocking, which is why they all go
        // through InvokeWithRetry.
        Ssh2Interop.Api.SessionSetBlocking(SessionHandle, 0);
        // After this, InvokeOnce expects that only inbound traffic is ever reported as blocked,
        // and it throws if outbound is.
        Ssh2Interop.Api.SessionEnableBlockingSend(SessionHandle);
        // With a timeout of -1 the handshake waits as long as needed; any nonzero result aborts
        // construction.
        int rc = InvokeWithRetry(() => Ssh2Interop.Api.SessionHandshake(SessionHandle, Connection.Handle), -1);
        if (rc != 0)
            throw new Libssh2Exception(rc);
    }

    /// <summary>
    /// Returns 0 without sending anything when SetKeepAlive last set an interval of 0. Otherwise it
    /// returns the native count of seconds until the next keep-alive is due.
    /// </summary>
    public int SendKeepAlive()
    {
        int secondsToNext = 0;
        if (!keepAliveEnabled)
            return 0;
        int rc = InvokeWithRetry(() => Ssh2Interop.Api.KeepAliveSend(SessionHandle, out secondsToNext));
        if (rc != 0)
            throw new Libssh2Exception(rc);
        return secondsToNext;
    }

    private static void InitializeLibrary()
    {
        int rc = Ssh2Interop.Api.Init(0);
        if (rc == 0)
            return;
        throw new Exception("Cannot initialize LIBSSH2: error " + rc.ToString());
    }

    /// <summary>
    /// If the method list is empty because the server already accepted the user, this returns true.
    /// Otherwise password is preferred, then keyboard-interactive. For example,
    /// "publickey,password" leads only to a password attempt, and a failed password is not followed
    /// by keyboard-interactive. A list offering neither method falls back to trying both in turn.
    /// </summary>
    public bool Authenticate(string username, string password)
    {
        AuthMethods methods = QueryAuthMethods(username);
        if (methods == AuthMethods.None)
        {
            if (InvokeWithRetry(() => Ssh2Interop.Api.UserAuthenticated(SessionHandle)) == 1)
                return true;
            throw new Exception("The server reported no supported authentication protocols");
        }
        if ((methods & AuthMethods.Password) != 0)
            return AuthenticatePassword(username, password);
        if ((methods & AuthMethods.KeyboardInteractive) != 0)
            return AuthenticateKeyboard(username, password);
        return AuthenticatePassword(username, password) || AuthenticateKeyboard(username, password);
    }

    /// <summary>
    /// A result of -18 is treated as a rejected password and returns false; any other nonzero
    /// result throws. The lengths passed are .NET character counts.
    /// </summary>
    public bool AuthenticatePassword(string username, string password)
    {
        int rc = InvokeWithRetry(() => Ssh2Interop.Api.UserAuthPassword(SessionHandle, username, username.Length, password, password.Length, IntPtr.Zero));
        if (rc == -18)
            return false;
        if (rc != 0)
            throw new Libssh2Exception(rc);
        Username = username;
        return true;
    }

    /// <summary>
    /// The server's comma-separated list is tested by substring, so "password,publickey" sets two
    /// flags. A null list with rc 0 yields None, which Authenticate then checks with
    /// UserAuthenticated.
    /// </summary>
    public AuthMethods QueryAuthMethods(string username)
    {
        int rc;
        IntPtr list = InvokeWithRetryPointer(() => Ssh2Interop.Api.UserAuthList(SessionHandle, username, username.Length), out rc);
        if (list == IntPtr.Zero)
        {
            if (rc != 0)
                throw new Libssh2Exception(rc);
            return AuthMethods.None;
        }
        string text = Marshal.PtrToStringAnsi(list);
        AuthMethods methods = AuthMethods.None;
        if (text.Contains("password"))
            methods |= AuthMethods.Password;
        if (text.Contains("keyboard-interactive"))
            methods |= AuthMethods.KeyboardInteractive;
        if (text.Contains("publickey"))
            methods |= AuthMethods.PublicKey;
        return methods;
    }

    /// <summary>
    /// Offers the signer's public blob and lets the native side call signer.TrySign when it needs a
    /// signature. A null signer, -18 or -19 all return false.
    /// </summary>
    private bool AuthenticateWithSigner(string username, ISigner signer)
    {
        if (signer == null)
            return false;
        byte[] publicKey = signer.GetPublicBlob();
        int rc = InvokeWithRetry(() => Ssh2Interop.Api.UserAuthPublicKey(SessionHandle, username, publicKey, publicKey.Length, new Ssh2Interop.PublicKeySignCallback(signer.TrySign), IntPtr.Zero));
        if (rc == -18 || rc == -19)
            return false;
        if (rc != 0)
            throw new Libssh2Exception(rc);
        Username = username;
        return true;
    }

    /// <summary>
    /// Tries each signer in enumeration order and stops at the first success. An empty set returns
    /// false.
    /// </summary>
    public bool AuthenticateWithKeys(string username, IPackageInfo keys)
    {
        foreach (ISigner signer in keys.Signers)
        {
            if (AuthenticateWithSigner(username, signer))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only the first prompt gets the password, and the other answers stay null, which sends empty
    /// responses. With zero prompts the assignment throws inside the callback, the catch there
    /// swallows it, and no responses are written.
    /// </summary>
    public bool AuthenticateKeyboard(string username, string password)
    {
        return AuthenticateKeyboardInteractive(username, (name, instruction, prompts, answers) => answers[0] = password);
    }

    /// <summary>
    /// The callback turns native prompts into KeyboardPrompt values decoded as ANSI, lets the
    /// prompter fill answers, then writes each answer back as UTF-8. Exceptions thrown inside the
    /// callback are swallowed, so nothing propagates into the native call.
    /// </summary>
    public bool AuthenticateKeyboardInteractive(string username, KeyboardPromptHandler prompter)
    {
        Ssh2Interop.KeyboardInteractiveCallback callback = (name, nameLength, instruction, instructionLength, promptCount, prompts, responses, context) =>
        {
            try
            {
                KeyboardPrompt[] questions = new KeyboardPrompt[promptCount];
                string[] answers = new string[promptCount];
                for (int i = 0; i < promptCount; i++)
                {
                    questions[i].Echo = prompts[i].Echo;
                    questions[i].Text = Marshal.PtrToStringAnsi(prompts[i].Text, prompts[i].Length);
                }
                prompter(name, instruction, questions, answers);
                for (int i = 0; i < promptCount; i++)
                {
                    if (answers[i] == null)
                    {
                        responses[i].Length = 0;
                        responses[i].Text = IntPtr.Zero;
                    }
                    else
                    {
                        // Each answer gets a session-allocated buffer one byte longer than its
                        // UTF-8 text, ending in a NUL. Length leaves the NUL out, so "pw"
                        // allocates 3 bytes and reports 2.
                        byte[] bytes = Encoding.UTF8.GetBytes(answers[i]);
                        responses[i].Length = bytes.Length;
                        responses[i].Text = Ssh2Interop.Api.Alloc(SessionHandle, new IntPtr(bytes.Length + 1));
                        Marshal.Copy(bytes, 0, responses[i].Text, bytes.Length);
                        Marshal.WriteByte(responses[i].Text, bytes.Length, 0);
                    }
                }
            }
            catch
            {
            }
        };
        int rc = InvokeWithRetry(() => Ssh2Interop.Api.UserAuthKeyboardInteractive(SessionHandle, username, username.Length, callback));
        if (rc == -18)
            return false;
        if (rc != 0)
            throw new Libssh2Exception(rc);
        Username = username;
        return true;
    }

    /// <summary>
    /// channelOpenLock serialises channel creation with OpenChannel. A blocked open is retried, and
    /// any other failure throws with the session's last error code.
    /// </summary>
    internal IntPtr OpenSessionChannel()
    {
        lock (channelOpenLock)
        {
            int rc;
            IntPtr channel = InvokeWithRetryPointer(() => Ssh2Interop.CreateSession(SessionHandle), out rc);
            if (channel == IntPtr.Zero)
                throw new Libssh2Exception(rc);
            return channel;
        }
    }

    /// <summary>
    /// The id comes from the static counter, so the first channel gets 2. The log line shows
    /// seconds since construction to one decimal place, plus the mode and command when they are
    /// set.
    /// </summary>
    public ShellChannel OpenChannel(string command = null, string mode = null, ExportFormat format = ExportFormat.Text)
    {
        int channelId = Interlocked.Increment(ref channelCounter);
        if (Logger != null)
        {
            Logger.Write(string.Format("SSH [{0}] [@{1:f1}] opening channel ", channelId, (DateTime.Now - createdAt).TotalSeconds)
                + (mode == null ? "" : " in '" + mode + "' mode ")
                + (command == null ? "" : "for \"" + command + "\""), PrintFlags.None);
        }
        lock (channelOpenLock)
        {
            int rc;
            IntPtr channel = InvokeWithRetryPointer(() => Ssh2Interop.CreateSession(SessionHandle), out rc);
            if (channel == IntPtr.Zero)
                throw new Libssh2Exception(rc);
            return new ShellChannel(this, channel, command, mode, RequestPty, format, channelId);
        }
    }

    /// <summary>
    /// Returns the raw native result, so callers have to check it themselves.
    /// </summary>
    private int SetChannelEnvironment(IntPtr channel, string name, string value)
    {
        return InvokeWithRetry(() => Ssh2Interop.Api.ChannelSetEnv(channel, name, name.Length, value, value.Length));
    }

    /// <summary>
    /// Wraps the value in single quotes and replaces each embedded quote with '\'' so the shell
    /// reads it literally. For example, it's becomes 'it'\''s', and null becomes ''.
    /// </summary>
    private static string QuoteForShell(string value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    public SftpFileStream Download(string path)
    {
        Logger?.Write("Downloading '" + path + "' via " + (UseCat ? "cat" : "scp"), PrintFlags.None);
        if (UseCat)
        {
            // Runs a stat that prints size and three timestamps on one line; requireSuccess makes
            // a nonzero exit yield null.
            List<string> output = RunCommand("stat " + QuoteForShell(path) + " -L -c \"%s %X %Y %W\"", true);
            if (output == null)
                throw new Exception("Missing or unreadable " + path);
            // Uses the first output line that splits into exactly four space-separated fields. For
            // example, "1024 5 6 0" gives size 1024 and times 5, 6 and 0. A size that is not
            // numeric throws, while a timestamp that fails to parse is left at 0.
            string[] fields = output.Select(line => line.Split(' ')).Where(parts => parts.Length == 4).FirstOrDefault()
                ?? throw new Exception("Unexpected output from stat on '" + path + "'. Please verify that the file exists.");
            Ssh2Interop.FileStat info = default(Ssh2Interop.FileStat);
            info.Size = long.Parse(fields[0]);
            ulong.TryParse(fields[1], out info.AccessTime);
            ulong.TryParse(fields[2], out info.ModifiedTime);
            ulong.TryParse(fields[3], out info.ChangeTime);
            // The cat runs on a fresh channel, and the stream reads its stdout as the file body,
            // using the stat values for its metadata.
            IntPtr catChannel = OpenSessionChannel();
            RequestProcess(catChannel, "cat " + QuoteForShell(path));
            return new SftpFileStream(this, catChannel, info);
        }

        Ssh2Interop.FileStat stat = default(Ssh2Interop.FileStat);
        int rc = 0;
        IntPtr channel = IntPtr.Zero;
        // scp receive is attempted up to five times, and only while the channel is null and rc is
        // -1. Any other error code, or a channel, ends the loop at once.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            channel = InvokeWithRetryPointer(() => Ssh2Interop.Api.ScpRecv(SessionHandle, path, out stat), out rc);
            if (channel != IntPtr.Zero || rc != -1)
                break;
        }
        if (channel == IntPtr.Zero)
            throw new Libssh2Exception(rc, " while trying to download " + path);
        return new SftpFileStream(this, channel, stat);
    }

    /// <summary>
    /// Sends a native disconnect with the application reason and the given text as its description.
    /// The session cannot be used afterwards, and a negative result throws.
    /// </summary>
    public void SetBanner(string banner = null)
    {
        int rc = InvokeWithRetry(() => Ssh2Interop.Api.SessionDisconnect(SessionHandle, Ssh2Interop.DisconnectCode.ByApplication, banner, null));
        if (rc < 0)
            throw new Libssh2Exception(rc);
    }

    /// <summary>
    /// Returns the list when the mask bit is set and null otherwise.
    /// </summary>
    private static Socket[] SocketsIfFlagged(int flags, int mask, Socket[] sockets)
    {
        if ((flags & mask) != 0)
            return sockets;
        return null;
    }

    /// <summary>
    /// Adapts a pointer-returning call to the int retry loop. A non-null pointer maps to 0, and a
    /// null one maps to the session's last error, so blocked attempts are retried and real errors
    /// come back in rc. The pointer from the last attempt is returned.
    /// </summary>
    internal IntPtr InvokeWithRetryPointer(LIBSSH2Action<IntPtr> action, out int rc)
    {
        IntPtr result = IntPtr.Zero;
        rc = InvokeWithRetry(() =>
        {
            result = action();
            if (result != IntPtr.Zero)
                return 0;
            return Ssh2Interop.Api.SessionLastErrno(SessionHandle);
        });
        return result;
    }

    /// <summary>
    /// Makes exactly one attempt and reads the block directions only when the result is -37; any
    /// other result leaves blockDirections at 0.
    /// </summary>
    private int InvokeOnce(LIBSSH2Action<int> action, out int blockDirections)
    {
        blockDirections = 0;
        int rc = action();
        if (rc != -37)
            return rc;
        blockDirections = GetBlockDirections();
        if ((blockDirections & BlockOutbound) != 0)
            throw new Exception("Unexpected LIBSSH2 behavior: outbound direction should never be blocked with our patch!");
        return rc;
    }

    private bool IsOutboundBlocked
    {
        get { return (Ssh2Interop.Api.SessionBlockDirections(SessionHandle) & BlockOutbound) != 0; }
    }

    internal int GetBlockDirections()
    {
        return Ssh2Interop.Api.SessionBlockDirections(SessionHandle);
    }

    /// <summary>
    /// Loops until the action returns something other than -37, or until the timeout is passed,
    /// which is checked only after a blocked attempt. A -43 result raises Disconnected before it is
    /// returned. The wait happens outside sessionLock so other threads can use the session
    /// meanwhile. If no inbound block is reported, no waiter is taken and the loop retries straight
    /// away.
    /// </summary>
    internal int InvokeWithRetry(LIBSSH2Action<int> action, int timeout = -1)
    {
        DateTime start = DateTime.Now;
        for (;;)
        {
            SocketWaiter.IWaiter waiter = null;
            int blockDirections;
            lock (waiterLock)
            {
                lock (sessionLock)
                {
                    int rc = InvokeOnce(action, out blockDirections);
                    if (rc != -37)
                    {
                        if (rc == -43)
                            OnDisconnected();
                        return rc;
                    }
                    if (timeout != -1 && (DateTime.Now - start).TotalMilliseconds > timeout)
                        return -37;
                }
                // Acquire changes shared waiter state, so it has to stay inside waiterLock.
                if ((blockDirections & BlockInbound) != 0)
                    waiter = readWaiter.Acquire(Connection, pollInterval);
            }

            if (timeout == -1)
            {
                if (waiter != null)
                    waiter.Wait(timeout);
            }
            else
            {
                // Waits only for the time left. For example, with a timeout of 1000 and 400 ms
                // already gone, it waits up to 600 ms, clamped at 0 once the time is used up.
                int elapsed = (int)(DateTime.Now - start).TotalMilliseconds;
                if (waiter != null)
                    waiter.Wait(Math.Max(0, timeout - elapsed));
            }

            // Release is taken under waiterLock again so that clearing the active poll and
            // returning events cannot race with another thread's Acquire.
            lock (waiterLock)
            {
                if (waiter != null)
                    readWaiter.Release(waiter);
            }
        }
    }

    /// <summary>
    /// A single attempt under sessionLock with no waiting, so callers can get -37 back and must
    /// handle it themselves.
    /// </summary>
    internal int InvokeLocked(LIBSSH2Action<int> action)
    {
        lock (sessionLock)
        {
            int blockDirections;
            return InvokeOnce(action, out blockDirections);
        }
    }

    /// <summary>
    /// Reads into an unmanaged buffer of the requested length and copies the whole buffer back;
    /// only the first rc bytes hold data. Negative results throw, and 0 is returned as is.
    /// </summary>
    internal int ReadChannelData(IntPtr channel, int streamId, byte[] buffer, int offset, int length)
    {
        using (NativeBuffer nativeBuffer = new NativeBuffer(length))
        {
            int rc = InvokeWithRetry(() => Ssh2Interop.Api.ChannelRead(channel, streamId, nativeBuffer.Pointer, length));
            if (rc < 0)
                throw new Libssh2Exception(rc);
            Marshal.Copy(nativeBuffer.Pointer, buffer, offset, length);
            return rc;
        }
    }

    /// <summary>
    /// Reads stream ids from start through end inclusive, stepping in whichever direction end lies:
    /// 0 to 1 tries 0 then 1, and 2 to 0 tries 2, 1, 0. The first result that is neither 0 nor -37
    /// stops the pass and stores that id in failedOffset. If every stream returned 0 the result is
    /// 0; otherwise -37 makes the retry loop wait and scan again.
    /// </summary>
    internal int ReadScpRange(IntPtr channel, int start, int end, byte[] buffer, int offset, int length, out int failedOffset)
    {
        using (NativeBuffer nativeBuffer = new NativeBuffer(length))
        {
            int step = Math.Sign(end - start);
            if (step == 0)
                step = 1;
            int failed = -1;
            int rc = InvokeWithRetry(() =>
            {
                bool allEmpty = true;
                for (int id = start; id != end + step; id += step)
                {
                    int result = Ssh2Interop.Api.ChannelRead(channel, id, nativeBuffer.Pointer, length);
                    if (result != 0)
                        allEmpty = false;
                    if (result != -37 && result != 0)
                    {
                        failed = id;
                        return result;
                    }
                }
                if (allEmpty)
                    return 0;
                return -37;
            });
            if (rc < 0)
                throw new Libssh2Exception(rc);
            Marshal.Copy(nativeBuffer.Pointer, buffer, offset, length);
            failedOffset = failed;
            return rc;
        }
    }

    /// <summary>
    /// No lock and no retry: the raw native result, including -37, goes straight back to the
    /// caller.
    /// </summary>
    internal int ReadChannelSimple(IntPtr channel, int streamId, byte[] buffer)
    {
        return Ssh2Interop.Api.ChannelReadBytes(channel, streamId, buffer, buffer.Length);
    }

    /// <summary>
    /// The channel may accept fewer bytes than requested; the count it accepted is returned.
    /// </summary>
    internal int WriteChannelData(IntPtr channel, int streamId, byte[] buffer, int offset, int length)
    {
        using (NativeBuffer nativeBuffer = new NativeBuffer(length))
        {
            Marshal.Copy(buffer, offset, nativeBuffer.Pointer, length);
            int rc = InvokeWithRetry(() => Ssh2Interop.Api.ChannelWrite(channel, streamId, nativeBuffer.Pointer, length));
            if (rc < 0)
                throw new Libssh2Exception(rc);
            return rc;
        }
    }

    /// <summary>
    /// Repeats partial writes and moves the offset along each time. For example, with length 100
    /// and a first write of 60, the second call sends 40 bytes from offset plus 60.
    /// </summary>
    internal void WriteChannelFully(IntPtr channel, int streamId, byte[] buffer, int offset, int length)
    {
        int done = 0;
        while (done < length)
        {
            int rc = WriteChannelData(channel, 0, buffer, offset + done, length - done);
            if (rc < 0)
                throw new Libssh2Exception(rc);
            done += rc;
        }
        if (done != length)
            throw new IOException("Incomplete SSH send()");
    }

    /// <summary>
    /// Reads stdout line by line until EOF, then waits for the channel to close so that ExitStatus
    /// is available. Any exception, whether on open, read or close, returns null lines and a null
    /// exit code, which callers can tell apart from an empty list.
    /// </summary>
    public List<string> RunCommandWithExit(string command, out int? exitCode, string mode = null)
    {
        try
        {
            using (ShellChannel channel = OpenChannel(command, mode, ExportFormat.Json))
            {
                List<string> lines = new List<string>();
                using (StreamReader reader = new StreamReader(channel.InputStream))
                {
                    for (;;)
                    {
                        string line = reader.ReadLine();
                        if (line == null)
                            break;
                        lines.Add(line);
                    }
                }
                channel.WaitClosed();
                exitCode = channel.ExitStatus;
                return lines;
            }
        }
        catch
        {
            exitCode = null;
            return null;
        }
    }

    /// <summary>
    /// With requireSuccess, any exit code other than 0 yields null, and that includes a null code
    /// from a failed run, since null != 0 is true for int?.
    /// </summary>
    public List<string> RunCommand(string command, bool requireSuccess, string mode = null)
    {
        int? exitCode;
        List<string> lines = RunCommandWithExit(command, out exitCode, mode);
        if (requireSuccess && exitCode != 0)
            return null;
        return lines;
    }

    /// <summary>
    /// Read under sessionLock so it cannot overlap a native call on another thread.
    /// </summary>
    public string ServerBanner
    {
        get
        {
            lock (sessionLock)
                return Ssh2Interop.Api.SessionBannerGet(SessionHandle);
        }
    }

    /// <summary>
    /// A default time means the current UTC time. In cat mode the size is only handed to the
    /// stream; the remote side just receives whatever is written.
    /// </summary>
    public SftpChannelStream Upload(string path, long size, DateTime time = default(DateTime), int? mode = null)
    {
        if (time.Equals(default(DateTime)))
            time = DateTime.UtcNow;
        Logger?.Write(string.Format("Uploading '{0}' (size={1}, time={2}, mode={3}) via ", path, size, time, mode) + (UseCat ? "cat" : "scp"), PrintFlags.None);
        if (UseCat)
        {
            IntPtr catChannel = OpenSessionChannel();
            RequestProcess(catChannel, "cat > " + QuoteForShell(path));
            return new SftpChannelStream(this, catChannel, false, size);
        }
        // Seconds since UnixEpoch, truncated to int and sent as both the modification and access
        // time. A time 100 seconds after the epoch sends 100.
        int modifiedSeconds = (int)(time - UnixEpoch).TotalSeconds;
        int rc;
        // The default mode is octal 644, which is 420 decimal.
        IntPtr channel = InvokeWithRetryPointer(() => Ssh2Interop.Api.ScpSend64(SessionHandle, path, mode.HasValue ? mode.GetValueOrDefault() : Convert.ToInt32("644", 8), size, modifiedSeconds, modifiedSeconds), out rc);
        if (channel == IntPtr.Zero)
            throw DiagnoseUploadFailure(path) ?? new Libssh2Exception(rc, " while trying to upload " + path);
        return new SftpChannelStream(this, channel, false, size);
    }

    /// <summary>
    /// Builds a more specific UploadException where it can, testing in this order: empty path,
    /// trailing slash, relative path, existing but not writable, and missing with a parent that is
    /// not writable. Each remote test opens its own channel through RunCommand. If none of them
    /// matches, or anything throws, it returns null and the caller falls back to Libssh2Exception.
    /// </summary>
    private Exception DiagnoseUploadFailure(string path)
    {
        try
        {
            UploadTarget target = new UploadTarget(path, Host, Username);
            if (string.IsNullOrEmpty(path))
                return new UploadException(target, JobStatus.None, null);
            if (path.TrimEnd(' ').EndsWith("/"))
                return new UploadException(target, JobStatus.Pending, null);
            if (!path.StartsWith("/"))
                return new UploadException(target, JobStatus.Running, null);
            if (RunCommand("test -e " + QuoteForShell(path), true) != null)
            {
                if (RunCommand("test -w " + QuoteForShell(path), true) == null)
                    return new UploadException(target, JobStatus.Done, null);
            }
            else if (RunCommand("test -w " + QuoteForShell(PathHelper.GetParentDirectory(path)), true) == null)
            {
                return new UploadException(target, JobStatus.Failed, null);
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Asks shell32 for the profile folder, using a 260-character buffer, and appends ".ssh".
    /// </summary>
    public static string UserSshDirectory
    {
        get
        {
            StringBuilder profile = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, profile, ProfileFolderId, false);
            return Path.Combine(profile.ToString(), ".ssh");
        }
    }

    /// <summary>
    /// With no path given it defaults to id_dsa in UserSshDirectory, and a missing local file
    /// throws IOException before any network call. Results -16, -18 and -19 return false, and only
    /// -16 sets passphraseRequired.
    /// </summary>
    public bool AuthenticateWithKeyFile(string username, out bool passphraseRequired, string keyPath = null, string passphrase = null)
    {
        if (string.IsNullOrEmpty(keyPath))
            keyPath = Path.Combine(UserSshDirectory, "id_dsa");
        if (!File.Exists(keyPath))
            throw new IOException(keyPath + " does not exist.");
        int rc = InvokeWithRetry(() => Ssh2Interop.Api.UserAuthPublicKeyFromFile(SessionHandle, username, username.Length, null, keyPath, passphrase));
        passphraseRequired = rc == -16;
        if (rc == -18 || rc == -19 || rc == -16)
            return false;
        if (rc != 0)
            throw new Libssh2Exception(rc);
        Username = username;
        return true;
    }

    /// <summary>
    /// The pointer is fetched under sessionLock and the bytes are copied out after it is released.
    /// Type codes other than 1 to 3 come back as their decimal text, so 5 becomes "5".
    /// </summary>
    public PublicKeyInfo GetHostKey()
    {
        IntPtr key;
        int length, type;
        lock (sessionLock)
        {
            key = Ssh2Interop.Api.SessionHostKey(SessionHandle, out length, out type);
            if (key == IntPtr.Zero)
                throw new Libssh2Exception(Ssh2Interop.Api.SessionLastErrno(SessionHandle));
        }
        PublicKeyInfo info = new PublicKeyInfo();
        info.Blob = new byte[length];
        Marshal.Copy(key, info.Blob, 0, length);
        switch (type)
        {
            case 1:
                info.Algorithm = "ssh-rsa";
                break;
            case 2:
                info.Algorithm = "ssh-dss";
                break;
            case 3:
                info.Algorithm = "ecdsa-sha2-nistp256";
                break;
            default:
                info.Algorithm = type.ToString();
                break;
        }
        return info;
    }

    /// <summary>
    /// Checks the server's current host key against the given known-hosts file for Host and Port
    /// and returns the result of CheckHost.
    /// </summary>
    public ButtonKind OpenFile(string knownHostsFile)
    {
        using (KnownHosts knownHosts = new KnownHosts(SessionHandle, knownHostsFile, false))
        {
            IntPtr key;
            int length, type;
            lock (sessionLock)
            {
                key = Ssh2Interop.Api.SessionHostKey(SessionHandle, out length, out type);
                if (key == IntPtr.Zero)
                    throw new Libssh2Exception(Ssh2Interop.Api.SessionLastErrno(SessionHandle));
            }
            return knownHosts.CheckHost(Host, Port, key, length);
        }
    }

    /// <summary>
    /// Creates the file's folder if needed, adds the server's current key for Host and Port, and
    /// writes the file back.
    /// </summary>
    public void ReceiveFile(string knownHostsFile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(knownHostsFile));
        using (KnownHosts knownHosts = new KnownHosts(SessionHandle, knownHostsFile, false))
        {
            IntPtr key;
            int length, type;
            lock (sessionLock)
            {
                key = Ssh2Interop.Api.SessionHostKey(SessionHandle, out length, out type);
                if (key == IntPtr.Zero)
                    throw new Libssh2Exception(Ssh2Interop.Api.SessionLastErrno(SessionHandle));
            }
            knownHosts.AddHostKey(Host, Port, key, length, type, null);
            knownHosts.Save();
        }
    }

    /// <summary>
    /// Read without sessionLock, straight from the native counters.
    /// </summary>
    public TrafficCounters2 TrafficCounters
    {
        get
        {
            TrafficCounters2 counters = default(TrafficCounters2);
            Ssh2Interop.Api.SessionStatsGet(SessionHandle, out counters.BytesSent, out counters.BytesReceived);
            return counters;
        }
    }

    /// <summary>
    /// Swaps the field to Zero first so it is cleared before the free; the value it held is the one
    /// freed. The native result is ignored.
    /// </summary>
    internal void CloseHandle(ref IntPtr handle)
    {
        IntPtr channel = Interlocked.Exchange(ref handle, IntPtr.Zero);
        InvokeWithRetry(() => Ssh2Interop.Api.ChannelFree(channel));
    }

    public event EventHandler Disconnected;

    /// <summary>
    /// The flag is set even when no handler is attached, so a handler added later never sees this
    /// disconnect.
    /// </summary>
    protected virtual void OnDisconnected()
    {
        if (Interlocked.Exchange(ref disconnectRaised, 1) == 0 && Disconnected != null)
            Disconnected(this, EventArgs.Empty);
    }

    public ThrottleOptions Throttle = ThrottleOptions.Default;

    private object channelOpenLock = new object();
    private SocketWaiter readWaiter = new SocketWaiter(SelectMode.SelectRead);
    /// <summary>
    /// Lets threads that block on the same socket share one poll. The first caller gets a
    /// SharedPoll that polls; later callers get PollWaiters that block on its event until it
    /// finishes.
    /// </summary>
    private class SocketWaiter
    {
        SelectMode mode;
        SharedPoll activePoll;
        EventPool eventPool = new EventPool();
        public SocketWaiter(SelectMode mode)
        {
            this.mode = mode;
        }

        // this must be locked externally
        public IWaiter Acquire(Socket socket, uint pollInterval)
        {
            // While a SharedPoll is active, every new caller joins it instead of polling the
            // socket too.
            if (activePoll == null)
            {
                return activePoll = new SharedPoll(socket, mode, eventPool, pollInterval);
            }
            else
            {
                return new PollWaiter(activePoll);
            }
        }
        /// <summary>
        /// Releasing the poller clears activePoll, so the next blocked caller starts a fresh poll.
        /// Reference counting keeps the event out of the pool until the last joined waiter has also
        /// been released.
        /// </summary>
        public void Release(IWaiter waiter)
        {
            if (waiter is SharedPoll)
            {
                activePoll = null;
            }
            waiter.Dispose();
        }
        public interface IWaiter : IDisposable
        {
            void Wait(int msec);
        }
        /// <summary>
        /// Starts with one reference held by its poller and rents its completion event from the
        /// pool. The event goes back only when the count reaches zero.
        /// </summary>
        class SharedPoll : IWaiter
        {
            Socket socket;
            SelectMode mode;
            public ManualResetEvent done;
            EventPool pool;
            readonly uint maxIterations;
            int refCount = 1;

            public SharedPoll(Socket socket, SelectMode mode, EventPool pool, uint pollInterval)
            {
                this.socket = socket;
                this.mode = mode; this.pool = pool;
                maxIterations = pollInterval;
                done = this.pool.Rent();
            }
            /// <summary>
            /// With msec of -1 it polls for up to a second per pass, for maxIterations passes, or
            /// without limit when that is 0. With a timeout the loop condition stays true, and each
            /// pass polls once, adds step to waited and compares waited with msec.
            /// </summary>
            public void Wait(int msec)
            {
                try
                {
                    long waited = 0;
                    for (uint iteration = 0; maxIterations == 0 || iteration < maxIterations || msec != -1; iteration++)
                    {
                        if (msec != -1)
                        {
                            int step = (int) Math.Min(1000000L, msec * 1000L);
                            if (socket.Poll(1000000, mode))
                                return;
                            waited += step;
                            if (waited > msec)
                                return;
                            continue;
                        }
                        if (socket.Poll(1000000, mode))
                            return;
                    }
                }
                finally
                {
                    // Set on every exit, including exceptions, so joined PollWaiters are always
                    // released.
                    done.Set();
                }
            }

            public void AddRef()
            {
                Interlocked.Increment(ref refCount);
            }

            public void Release()
            {
                if (Interlocked.Decrement(ref refCount) == 0)
                    pool.Return(done);
            }
            public void Dispose()
            {
                Release();
            }
        }
        /// <summary>
        /// Never touches the socket; it only waits on the owner's event. The AddRef in the
        /// constructor keeps that event from being pooled and reset while this waiter can still
        /// wait on it.
        /// </summary>
        class PollWaiter : IWaiter
        {
            SharedPoll owner;
            public PollWaiter(SharedPoll owner)
            {
                this.owner = owner;
                owner.AddRef();
            }
            public void Wait(int msec)
            {
                if (msec == -1)
                    owner.done.WaitOne();
                else
                    owner.done.WaitOne(msec);
            }
            public void Dispose()
            {
                owner.Release();
            }
        }
        /// <summary>
        /// Recycles ManualResetEvents. Rent resets a reused event before handing it out. The list
        /// has no lock of its own; every Rent and Return runs inside Acquire or Release, which
        /// InvokeWithRetry calls under waiterLock.
        /// </summary>
        class EventPool
        {
            LinkedList<ManualResetEvent> freeEvents = new LinkedList<ManualResetEvent>();
            public ManualResetEvent Rent()
            {
                var first = freeEvents.First;
                if (first != null)
                {
                    freeEvents.RemoveFirst();
                    first.Value.Reset();
                    return first.Value;
                }
                return new ManualResetEvent(false);
            }

            public void Return(ManualResetEvent ev)
            {
                freeEvents.AddLast(ev);
            }
        }
    }

    /// <summary>
    /// Guards readWaiter and the shared-poll handoff.
    /// </summary>
    private object waiterLock = new object();

    /// <summary>
    /// ChannelsAvailable is set while this list has entries and reset when it empties; the list
    /// itself is used as the lock.
    /// </summary>
    internal LinkedList<IReaderHandler> Channels = new LinkedList<IReaderHandler>();
    protected ManualResetEvent ChannelsAvailable = new ManualResetEvent(false);
    internal object ChannelList { get { return Channels; } }
    /// <summary>
    /// The returned node is an opaque token that has to be passed back to RemoveChannel.
    /// </summary>
    internal object AddChannel(IReaderHandler channel)
    {
        lock (Channels)
        {
            var node = Channels.AddLast(channel);
            ChannelsAvailable.Set();
            ChannelsChanged = true;
            return node;
        }
    }
    /// <summary>
    /// A null token is ignored. When the last channel goes and Dispose was called earlier, Dispose
    /// runs again outside the lock and this time frees the session.
    /// </summary>
    internal void RemoveChannel(object node)
    {
        if (node == null)
            return;
        bool dispose = false;
        lock (Channels)
        {
            Channels.Remove((LinkedListNode<IReaderHandler>) node);
            ChannelsChanged = true;
            if (Channels.Count == 0)
            {
                ChannelsAvailable.Reset();
                dispose = disposeRequested;
            }
        }
        if (dispose)
            Dispose();
    }

    public int ChannelCount {
        get {
            lock (Channels)
                return Channels.Count;
        }
    }

    /// <summary>
    /// Closes the socket first. If channels remain, it closes the sockets of any TcpForwarders and
    /// returns, leaving the free to the last RemoveChannel. Otherwise it frees the handle under
    /// sessionLock and zeroes it, so repeated calls do nothing.
    /// </summary>
    public virtual void Dispose()
    {
        if (Connection != null)
            Connection.Close();
        lock (Channels)
        {
            disposeRequested = true;
            if (Channels.Count != 0)
            {
                foreach (var channel in Channels)
                {
                    TcpForwarder closable = channel as TcpForwarder;
                    if (closable != null)
                        closable.CloseSocket();
                }
                return;
            }
        }
        lock (sessionLock)
        {
            if (SessionHandle != IntPtr.Zero)
            {
                Ssh2Interop.Api.SessionFree(SessionHandle);
                SessionHandle = IntPtr.Zero;
            }
        }
    }

    internal void RecordOperationStart()
    {
        lastOperationStart = DateTime.Now;
    }

    /// <summary>
    /// Sleeps for whatever is left of MinDelayMs since RecordOperationStart, then for ExtraDelayMs.
    /// For example, with 500 and 200 ms elapsed it sleeps 300. An elapsed time of 0 or less skips
    /// the first sleep.
    /// </summary>
    internal void ApplyThrottle()
    {
        long elapsed = (long) (DateTime.Now - lastOperationStart).TotalMilliseconds;
        if (elapsed > 0 && elapsed < Throttle.MinDelayMs)
            Thread.Sleep((int) (Throttle.MinDelayMs - elapsed));
        if (Throttle.ExtraDelayMs > 0)
            Thread.Sleep(Throttle.ExtraDelayMs);
    }

    /// <summary>
    /// An interval of 0 also disables SendKeepAlive, which then returns 0 without sending.
    /// </summary>
    public void SetKeepAlive(int interval, bool wantReply = false)
    {
        lock (sessionLock)
        {
            Ssh2Interop.Api.KeepAliveConfig(SessionHandle, wantReply ? 1 : 0, interval);
        }
        keepAliveEnabled = interval != 0;
    }

    bool keepAliveEnabled = false;

    public bool KeepAliveEnabled { get { return keepAliveEnabled; } }

    /// <summary>
    /// Anchor.End picks the setenv form and any other value picks export. Only double quotes in the
    /// value are escaped, and the name is inserted as is. For example, X with a"b gives export
    /// X="a\"b" &amp;&amp; . A null value throws.
    /// </summary>
    public static string BuildSetEnvCommand(Anchor shell, string name, string value)
    {
        if (shell == Anchor.End)
            return string.Format("setenv {0} \"{1}\" && ", name, value.Replace("\"","\\\""));
        else
            return string.Format("export {0}=\"{1}\" && ", name, value.Replace("\"", "\\\""));
    }

    public static string BuildLangCommand(Anchor shell)
    {
        return BuildSetEnvCommand(shell, "LANG", "en_US");
    }

    /// <summary>
    /// The suffix is the current process id.
    /// </summary>
    private static Mutex initMutex = new Mutex(false, "B82BC5ED-2D5A-4622-81AB-91CB6EC77781-" + Process.GetCurrentProcess().Id.ToString());
    /// <summary>
    /// Interlocked.Increment runs before use, so ids start at 2.
    /// </summary>
    private static int channelCounter = 1;
    /// <summary>
    /// Built with DateTimeKind.Unspecified and subtracted directly from upload times.
    /// </summary>
    public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

    /// <summary>
    /// The Default value has MinDelayMs of 500 and ExtraDelayMs of 0. It is a mutable static field,
    /// not a constant.
    /// </summary>
    public struct ThrottleOptions
    {
        public int MinDelayMs;
        public int ExtraDelayMs;	// ms to sleep after conditions are met

        public static ThrottleOptions Default = new ThrottleOptions { MinDelayMs = DefaultThrottleMs /*ms*/ };
    }

    public struct KeyboardPrompt
    {
        public string Text;
        public bool Echo;

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// Unmanaged memory gives native calls a pointer that does not move. Every user wraps it in
    /// using so it is freed after the call.
    /// </summary>
    private class NativeBuffer : IDisposable
    {
        public readonly IntPtr Pointer;

        public NativeBuffer(int size)
        {
            Pointer = Marshal.AllocCoTaskMem(size);
        }

        public void Dispose()
        {
            Marshal.FreeCoTaskMem(Pointer);
        }
    }

    public class PublicKeyInfo
    {
        public string Algorithm;
        public byte[] Blob;
    }

    internal delegate T LIBSSH2Action<T>();

    public struct TrafficCounters2
    {
        public long BytesSent;
        public long BytesReceived;

        /// <summary>
        /// Changes whenever bytes go either way.
        /// </summary>
        public long Revision => BytesSent + BytesReceived;
    }

    /// <summary>
    /// answers has the same length as prompts; entries left null are sent as empty responses.
    /// </summary>
    public delegate void KeyboardPromptHandler(string name, string instruction, KeyboardPrompt[] prompts, string[] answers);

    /// <summary>
    /// Bit flags, so QueryAuthMethods can combine several methods into one value.
    /// </summary>
    [Flags]
    public enum AuthMethods
    {
        None = 0,
        Password = 1,
        KeyboardInteractive = 2,
        PublicKey = 4,
    }
}
