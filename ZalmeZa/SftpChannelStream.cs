/*
 * Adapts a native channel that carries a file transfer to a forward-only Stream that is either
 * read-only or write-only. Reads are capped by the file size given at construction, and both
 * directions add the bytes they move to one counter, so a read stream ends once that many bytes
 * have arrived. Closing an upload sends EOF and waits for the remote's EOF before the channel is
 * closed and the handle is released through the session.
 */
using System;
using System.IO;
using System.Threading;

public class SftpChannelStream : Stream
{
	protected SshSession session;
	protected IntPtr channelHandle;
	bool _readStream;
	long _fileSize;
	long _totalActuallyReadOrWritten;
	bool _closed;
	public object Tag;

	public SftpChannelStream(SshSession creator, IntPtr libsshPtr, bool read, long fileSize)
	{
		session = creator;
		channelHandle = libsshPtr;
		_readStream = read;
		_fileSize = fileSize;
	}

	public override bool CanRead { get { return _readStream; } }
	public override bool CanSeek { get { return false; } }
	public override bool CanWrite { get { return !_readStream; } }
	public override void Flush() { }
	public override long Length { get { return _fileSize; } }
	public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	bool _partialReadsAllowed;
	public bool PartialReadsAllowed
	{
		get { return _partialReadsAllowed; }
		set { _partialReadsAllowed = value; }
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!_readStream)
			throw new NotSupportedException();

		// Reads never pass the declared size. With a size of 1000 and 900 bytes already read, a
		// request for 4096 is cut to 100; once all 1000 are read, count becomes 0 and Read returns
		// 0.
		if (count > _fileSize - _totalActuallyReadOrWritten)
			count = (int)(_fileSize - _totalActuallyReadOrWritten);

		int read = 0;
		while(read < count)
		{
			int result = session.ReadChannelData(channelHandle, 0, buffer, offset + read, count - read);
			if (result > 0)
				Interlocked.Add(ref _totalActuallyReadOrWritten, result);
			// With PartialReadsAllowed, the first positive chunk is returned at once. A zero or
			// negative result ends the loop, and that result is returned only when nothing was
			// read yet.
			if (result <= 0 || PartialReadsAllowed)
			{
				if (read == 0)
					return result;
				else
					break;
			}
			else
				read += result;
		}

		return read;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (_readStream)
			throw new NotSupportedException();
		session.WriteChannelFully(channelHandle, 0, buffer, offset, count);
		Interlocked.Add(ref _totalActuallyReadOrWritten, count);
	}

	void CloseLibSshStream()
	{
		// Close and Dispose both reach here, and Stream.Close itself calls Dispose, so the flag
		// limits the EOF and close sequence to one run.
		if (!_closed)
		{
			_closed = true;
			// An upload ends with EOF and waits for the remote's EOF (scp or cat has written the
			// whole file and exited) before the channel closes.
			if (!_readStream)
			{
				session.InvokeWithRetry(() => Ssh2Interop.Api.ChannelSendEof(channelHandle));
				session.InvokeWithRetry(() => Ssh2Interop.Api.ChannelWaitEof(channelHandle));
			}
			session.InvokeWithRetry(libssh2_channel_close, -1);
		}

		if (channelHandle != IntPtr.Zero)
			session.CloseHandle(ref channelHandle);
	}

	public override void Close()
	{
		base.Close();
		CloseLibSshStream();
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		CloseLibSshStream();
	}

	int libssh2_channel_close()
	{
		return Ssh2Interop.Api.ChannelClose(channelHandle);
	}
}
