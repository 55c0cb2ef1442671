/*
 * Wraps one native SSH channel handle owned by an SshSession and runs each EOF, flush, close and
 * wait call through the session's InvokeWithRetry or InvokeLocked. Error results from these calls
 * become Libssh2Exception. The nested ChannelStream adapts one sub-stream of the channel to
 * System.IO.Stream. It sends reads through the virtual ReadChannel, so a derived channel can
 * change how reads are served, and sends writes straight to the session's WriteChannelFully.
 */
using System;
using System.IO;

public class ChannelBase : IDisposable
{
	protected IntPtr channelHandle;
	protected bool disposed;
	protected readonly SshSession sshSession;

	public SshSession Session
	{
		get
		{
			return sshSession;
		}
	}

	protected ChannelBase(SshSession session, IntPtr libsshPtr)
	{
		sshSession = session;
		channelHandle = libsshPtr;
	}

	public bool IsEndOfStream
	{
		get
		{
			// A negative result is an error; zero means the remote has not sent EOF yet, and any
			// other value means it has.
			int result = sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelEof(channelHandle), -1);
			if (result < 0)
				throw new Libssh2Exception(result);
			return result != 0;
		}
	}

	public void FlushStream(int streamId)
	{
		int result = sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelFlush(channelHandle, streamId), -1);
		if (result < 0)
			throw new Libssh2Exception(result);
	}

	public void SendEof()
	{
		int result = sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelSendEof(channelHandle), -1);
		// Unlike FlushStream, any nonzero result is treated as failure, not only a negative one.
		if (result != 0)
			throw new Libssh2Exception(result);
	}

	public void WaitClosed()
	{
		int result = sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelWaitClosed(channelHandle), -1);
		if (result != 0)
			throw new Libssh2Exception(result);
	}

	public bool PollClosed()
	{
		// Polls once without retrying. The native call returns zero once the channel is closed.
		return sshSession.InvokeLocked(() => Ssh2Interop.Api.ChannelWaitClosed(channelHandle)) == 0;
	}

	public bool TryWaitReadable(int timeout = -1)
	{
		// The caller's timeout goes where the other calls pass -1; an EAGAIN result means the wait
		// ran out, which reports false instead of throwing.
		int result = sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelWaitEof(channelHandle), timeout);
		if (result == -37 /*LIBSSH2_ERROR_EAGAIN*/)
			return false;
		if (result != 0)
			throw new Libssh2Exception(result);
		return true;
	}

	public virtual void Dispose()
	{
		if (!disposed)
		{
			// The flag is set before the close call, so a second Dispose skips the native close
			// even if the first attempt failed; the handle release below still runs whenever the
			// handle is nonzero.
			disposed = true;
			sshSession.InvokeWithRetry(() => Ssh2Interop.Api.ChannelClose(channelHandle), -1);
		}

		if (channelHandle != IntPtr.Zero)
			sshSession.CloseHandle(ref channelHandle);
	}

	protected virtual int ReadChannel(int id, byte[] buffer, int offset, int count)
	{
		return sshSession.ReadChannelData(channelHandle, id, buffer, offset, count);
	}

	public class ChannelStream : Stream
	{
		int _id;
		bool _writable;
		ChannelBase _owner;
		public bool readFully;

		public ChannelStream(ChannelBase owner, int id, bool writable)
		{
			_owner = owner;
			_id = id;
			_writable = writable;
		}

		public override bool CanRead { get { return !_writable; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return _writable; } }
		public override void Flush() { _owner.FlushStream(_id); }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// With readFully set, reading repeats until count bytes arrive or a call returns zero
			// or less. For example, count 100 with reads of 60 then 0 returns 60, while a negative
			// code on the first call is returned unchanged.
			if (readFully)
			{
				int read = 0;
				while (read < count)
				{
					int result = _owner.ReadChannel(_id, buffer, offset + read, count - read);
					if (result <= 0)
					{
						if (read == 0)
							return result;
						else
							break;
					}
					read += result;
				}
				return read;
			}

			return _owner.ReadChannel(_id, buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_owner.sshSession.WriteChannelFully(_owner.channelHandle, _id, buffer, offset, count);
		}
	}
}
