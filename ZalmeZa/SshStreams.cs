/*
 * Defines two channel types that register with the session through IsListening and consume
 * incoming data in IReaderHandler.Read2. SftpFileStream is a read-only SftpChannelStream that also
 * records the file's timestamps. ShellChannel runs a command on a channel, optionally with a PTY
 * and X11 forwarding, and exposes its standard streams as ChannelStream objects. Each Read2 reads
 * what is available, raises DataReceived, signals EOF or closing once, and adds to totalRead when
 * anything happened. Closed is either raised directly or queued into the actions list the caller
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public class SftpFileStream : SftpChannelStream, IReaderHandler, IListeningChannel
{
	public readonly DateTime AccessedAt;
	public readonly DateTime ModifiedAt;
	public readonly DateTime ChangedAt;

	object _eventPumpHandle;
	bool _eofSignaled;
	object _lockObj = new object();

	internal SftpFileStream(SshSession session, IntPtr libsshPtr, Ssh2Interop.FileStat attributes)
		: base(session, libsshPtr, true, attributes.Size)
	{
		// The attribute times are counts of seconds added to the fixed epoch DateTime.
		AccessedAt = new DateTime(1970, 1, 1).AddSeconds(attributes.AccessTime);
		ModifiedAt = new DateTime(1970, 1, 1).AddSeconds(attributes.ModifiedTime);
		ChangedAt = new DateTime(1970, 1, 1).AddSeconds(attributes.ChangeTime);
	}

	public bool IsListening
	{
		get
		{
			return _eventPumpHandle != null;
		}
		set
		{
			// The lock makes the check and the change atomic, so concurrent setters register or
			// remove the channel with the session only once.
			lock(_lockObj)
			{
				if (IsListening == value)
					return;

				if (value)
					_eventPumpHandle = session.AddChannel(this);
				else
				{
					session.RemoveChannel(_eventPumpHandle);
					_eventPumpHandle = null;
				}
			}
		}
	}

	void IReaderHandler.Read2(ref byte[] buffer, ref bool isEOF, ref int totalRead, List<ThreadStart> actions)
	{
		int read = session.ReadChannelSimple(channelHandle, 0, buffer);
		// A SOCKET_RECV error is passed to the caller as end of input through isEOF.
		if (read == -43 /*LIBSSH2_ERROR_SOCKET_RECV*/)
			isEOF = true;

		if (read > 0)
			totalRead += read;

		// A zero-length read still raises DataReceived. Exceptions thrown by handlers are
		// swallowed, so a failing subscriber does not stop the read.
		if (read >= 0 && DataReceived != null)
		{
			try
			{
				DataReceived(this, buffer, 0, read, 0);
			}
			catch (Exception)
			{
			}
		}

		// When the native EOF flag is set and _eofSignaled is still false, Closed is raised,
		// either queued into actions or directly when no list is given. totalRead is bumped by one
		// so the EOF counts as activity even without data.
		if (Ssh2Interop.Api.ChannelEof(channelHandle) > 0 && !_eofSignaled)
		{
			if (Closed != null)
			{
				if (actions != null)
					actions.Add(SignalClosed);
				else
					Closed(this);
			}
			_eofSignaled = true;
			totalRead++;
		}
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		IsListening = false;
	}

	public event DataReceivedHandler DataReceived;
	public event ValueChangedHandler2 Closed;

	void SignalClosed()
	{
		Closed(this);
	}
}

public class ShellChannel : ChannelBase, IReaderHandler, IListeningChannel
{
	public readonly ChannelStream OutputStream;
	public readonly ChannelStream InputStream;
	public readonly ChannelStream StderrStream;
	public readonly string TerminalName;

	object _eventPumpHandle;
	bool _eofSignaled;
	int _exitStatus;
	ExportFormat m_SSHChannelMode;
	int _tagID;
	DateTime _startDate;
	bool m_ExtendedDataFirst;

	public ChannelStream ErrorStream
	{
		get
		{
			// When ExtendedDataFirst is on, stream 1 data is consumed by stream 0 reads in
			// ReadChannel and delivered through DataReceived, so no separate error stream is
			// offered.
			if (ExtendedDataFirst)
				return null;
			return StderrStream;
		}
	}

	public int ReadData(byte[] buffer, int offset, int count, out bool isStderr)
	{
		int streamId;
		int result = sshSession.ReadScpRange(channelHandle, 1, 0, buffer, offset, count, out streamId);
		isStderr = streamId == 1;
		return result;
	}

	object _exitStatusLockObj = new object();

	internal ShellChannel(SshSession session, IntPtr libsshPtr, string command, string termType, bool requestX11, ExportFormat channelMode, int tagID)
		: base(session, libsshPtr)
	{
		_tagID = tagID;
		_startDate = DateTime.Now;
		// Requests run in this order: the optional 80 by 25 PTY, optional X11 forwarding and the
		// extended-data mode all come before RequestProcess starts the command.
		if (termType != null)
			WritePtySize(80, 25, termType);

		TerminalName = termType;

		if (requestX11)
			RequestX11Forwarding(0);

		ChannelMode = channelMode;
		session.RequestProcess(channelHandle, command);
		// OutputStream is the writable side of stream 0; InputStream reads stream 0 and
		// StderrStream reads stream 1.
		OutputStream = new ChannelStream(this, 0, true);
		InputStream = new ChannelStream(this, 0, false);
		StderrStream = new ChannelStream(this, 1, false);
	}

	int RequestX11Forwarding(int screenNumber)
	{
		return sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelX11Request(channelHandle, 0, null, null, screenNumber), -1);
	}

	void WritePtySize(int width, int height, string termType = "ansi", string environment = null, int pixelWidth = 0, int pixelHeight = 0)
	{
		// The PTY request sits between ApplyThrottle and RecordOperationStart on the session. A
		// failure throws PtyRequestException before RecordOperationStart runs.
		sshSession.ApplyThrottle();
		int result = sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelRequestPty(channelHandle, termType, termType.Length, environment, environment == null ? 0 : environment.Length, width, height, pixelWidth, pixelHeight), -1);
		if (result != 0)
			throw new PtyRequestException(new Libssh2Exception(result));
		sshSession.RecordOperationStart();
	}

	public void ResizePty(int width, int height, int pixelWidth = 0, int pixelHeight = 0)
	{
		int result = sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelRequestPtySize(channelHandle, width, height, pixelWidth, pixelHeight), -1);
		if (result != 0)
			throw new Libssh2Exception(result);
	}

	public bool IsListening
	{
		get
		{
			return _eventPumpHandle != null;
		}
		set
		{
			bool started = false;
			lock(_exitStatusLockObj)
			{
				if (IsListening == value)
					return;

				if (value)
				{
					_eventPumpHandle = sshSession.AddChannel(this);
					started = true;
				}
				else
				{
					sshSession.RemoveChannel(_eventPumpHandle);
					_eventPumpHandle = null;
				}
			}

			// Right after registering, one Read2 pass runs under the session lock with a 256 KiB
			// buffer and no actions list. Data already available is delivered at once, and Closed,
			// if due, is raised directly.
			if (started)
			{
				byte[] buffer = new byte[262144];
				bool isEOF = false;
				int totalRead = 0;
				sshSession.InvokeLocked(() =>
				{
					((IReaderHandler)this).Read2(ref buffer, ref isEOF, ref totalRead, null);
					return 0;
				});
			}
		}
	}

	void IReaderHandler.Read2(ref byte[] buffer, ref bool isEOF, ref int totalRead, List<ThreadStart> actions)
	{
		int read;
		// Stream 0 is read repeatedly until a read returns zero or less; every result that is not
		// negative, including the last zero-length one, goes to DataReceived.
		for (;;)
		{
			read = sshSession.ReadChannelSimple(channelHandle, 0, buffer);
			if (read == -43 /*LIBSSH2_ERROR_SOCKET_RECV*/)
				isEOF = true;

			if (read > 0)
				totalRead += read;

			if (read >= 0 && DataReceived != null)
			{
				try
				{
					DataReceived(this, buffer, 0, read, 0);
				}
				catch
				{
				}
			}

			if (read <= 0)
				break;
		}

		// Stream 1 is read here only while the channel mode is zero.
		if (m_SSHChannelMode == 0)
		{
			for (;;)
			{
				read = sshSession.ReadChannelSimple(channelHandle, 1, buffer);
				if (read > 0)
					totalRead += read;
				if (read >= 0 && DataReceived != null)
				{
					try
					{
						DataReceived(this, buffer, 0, read, 1);
					}
					catch (Exception)
					{
					}
				}
				if (read <= 0)
					break;
			}
		}

		if (!_eofSignaled && Ssh2Interop.Api.ChannelEof(channelHandle) > 0)
		{
			if (EndOfStream != null)
				EndOfStream(this);
			_eofSignaled = true;
			totalRead++;
		}

		// _exitStatus is a closed-once flag, not the process exit code. Interlocked.Exchange lets
		// only one of Read2 and Dispose log the close and raise Closed.
		if (_exitStatus == 0 && Ssh2Interop.Api.ChannelWaitClosed(channelHandle) >= 0)
		{
			if (System.Threading.Interlocked.Exchange(ref _exitStatus, 1) == 0)
			{
				CloseStreamTag();
				if (Closed != null)
				{
					if (actions != null)
						actions.Add(SignalClosed);
					else
						Closed(this);
				}
			}
			totalRead++;
		}
	}

	public override void Dispose()
	{
		base.Dispose();
		IsListening = false;
		// If Read2 has not already signaled the close, Dispose logs it and raises Closed directly.
		if(System.Threading.Interlocked.Exchange(ref _exitStatus, 1) == 0)
		{
			CloseStreamTag();
			if (Closed != null)
				Closed(this);
		}
	}

	void CloseStreamTag()
	{
		if (sshSession.Logger != null)
			sshSession.Logger.Write(string.Format("SSH [{0}] closed after {1:f0} msec", _tagID, (DateTime.Now - _startDate).TotalMilliseconds), PrintFlags.None);
	}

	public ExportFormat ChannelMode
	{
		get
		{
			return m_SSHChannelMode;
		}
		set
		{
			lock (_exitStatusLockObj)
			{
				// Setting the current mode again makes no native call; a new mode is passed as an
				// int to ChannelHandleExtendedData.
				if (m_SSHChannelMode == value)
					return;
				m_SSHChannelMode = value;
				int result = sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelHandleExtendedData(channelHandle, (int)value), -1);
				if (result != 0)
					throw new Libssh2Exception(result);
			}
		}
	}

	public event DataReceivedHandler DataReceived;
	public event ValueChangedHandler2 EndOfStream;
	public event ValueChangedHandler2 Closed;

	public int ExitStatus
	{
		get
		{
			// Queried from the native channel on each get, and unrelated to the _exitStatus field.
			return Ssh2Interop.Api.ChannelGetExitStatus(channelHandle);
		}
	}

	public bool ExtendedDataFirst
	{
		get
		{
			return m_ExtendedDataFirst;
		}
		set
		{
			m_ExtendedDataFirst = value;
		}
	}

	protected override int ReadChannel(int id, byte[] array, int offset, int count)
	{
		// With ExtendedDataFirst set, a stream 0 read first drains chunks reported as stream 1 and
		// passes each to DataReceived in the caller's buffer. It returns the first chunk from
		// another stream, or the first result of zero or less.
		if (id == 0 && m_ExtendedDataFirst)
		{
			int read, id2;
			for (;;)
			{
				read = sshSession.ReadScpRange(channelHandle, 1, 0, array, offset, count, out id2);
				if (read <= 0 || id2 != 1)
					break;
				if (DataReceived != null)
					DataReceived(this, array, offset, read, id2);
			}
			return read;
		}
		return base.ReadChannel(id, array, offset, count);
	}

	void SignalClosed()
	{
		Closed(this);
	}
}
