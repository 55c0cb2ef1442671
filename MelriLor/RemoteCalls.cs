/*
 * Adapts raw named-pipe handles to .NET I/O. PipeHandle passes blocking reads and writes to
 * NativePipe and closes the handle on Dispose. ServerPipe adds creating an instance and waiting
 * for a client, and ClientPipe adds opening an existing pipe. PipeStream exposes a handle as a
 * non-seekable Stream, while BufferedPipeReader serves reads from a 1024-byte cache that it
 * refills from the handle.
 */
using System;
using System.IO;
using System.Linq;

/// <summary>
/// Stream on top of a raw named pipe handle.
/// </summary>
public class PipeStream : Stream
{
	readonly PipeHandle pipe;
	public PipeStream(PipeHandle pipe) { this.pipe = pipe; }

	public override bool CanRead => true;

	public override bool CanSeek => false;

	public override bool CanWrite => true;

	public override long Length => throw new NotSupportedException();

	public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

	public override void Flush() { }

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (offset == 0)
			return pipe.ReadBytes(buffer, count); // simple case when we can use the buffer directly
		// For a nonzero offset, the data goes into a temporary array, and only the r bytes
		// actually received are copied to buffer at offset.
		var tempBuffer = new byte[count];
		var r = pipe.ReadBytes(tempBuffer, count);
		Array.Copy(tempBuffer, 0, buffer, offset, r);
		return r;
	}

	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

	public override void SetLength(long value) => throw new NotSupportedException();

	public override void Write(byte[] buffer, int offset, int count)
	{
		byte[] tempBuffer = null;
		// The loop runs until every byte is written. For example, Write(buf, 0, 100) with a first
		// write of 60 leaves offset 60 and count 40, so the remaining 40 bytes go through the
		// temporary copy. A zero-byte write ends the loop with IOException rather than spinning.
		while (count > 0)
		{
			int written;
			if (offset == 0)
				written = pipe.WriteBytes(buffer, count);
			else
			{
				if (tempBuffer == null)
					tempBuffer = new byte[count];
				Array.Copy(buffer, offset, tempBuffer, 0, count);
				written = pipe.WriteBytes(tempBuffer, count);
			}

			if (written == 0)
				throw new IOException("Failed to write to a named pipe");
			offset += written;
			count -= written;
		}
	}

	public override void Close() => pipe.Close();

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		pipe.Dispose();
	}
}

public class PipeHandle : IDisposable
{
	protected IntPtr handle;
	public PipeHandle(IntPtr handle) { this.handle = handle; }

	public int WriteBytes(byte[] buffer, int count) => (int)NativePipe.WritePipe(handle, buffer, count);
	public int ReadBytes(byte[] buffer, int count) => (int)NativePipe.ReadPipe(handle, buffer, count);
	public void Close() => NativePipe.ReleaseHandle(handle);
	public void Dispose() => Close();
}

public class BufferedPipeReader : IDisposable
{
	readonly PipeHandle pipe;
	int position;
	int available;
	byte[] cache = new byte[1024];

	public BufferedPipeReader(PipeHandle pipe) { this.pipe = pipe; }

	/// <summary>
	/// Cached bytes are copied first, and the cache is refilled from the pipe when it runs out.
	/// With readFully false there is at most one refill: 3 cached bytes and count 10 copy 3, refill
	/// once, copy up to 7 more and return. With readFully true, refills continue until count is met
	/// or the pipe gives no bytes; the method then returns the number copied, or 0 if nothing was
	/// copied.
	/// </summary>
	public int ReadBuffered(byte[] buffer, int offset, int count, bool readFully)
	{
		int r = count, done = 0;
		bool moreAttempted = false;

		while (true)
		{
			var chunk = Math.Min(available, r);
			if (chunk > 0)
			{
				Array.Copy(cache, position, buffer, offset, chunk);
				done += chunk;
				offset += chunk;
				r -= chunk;
				position += chunk;
				available -= chunk;
			}

			if (r == 0)
				return done;

			if (moreAttempted && !readFully)
				return done;

			// This point is reached only when the cache is empty, because any leftover would have
			// covered r, so resetting position loses nothing.
			position = 0;
			var x = pipe.ReadBytes(cache, cache.Length);
			available = Math.Max(x, 0);
			if (x <= 0)
				return done != 0 ? done : x;
			moreAttempted = true;
		}
	}

	public void Dispose() { pipe?.Dispose(); }
}

public class ServerPipe : PipeHandle
{
	public ServerPipe(IntPtr handle) : base(handle)
	{
	}

	public static ServerPipe Create(string pipeName, NativePipe.PipeDirection direction, bool allowMultipleInstances = true)
	{
		return new ServerPipe(NativePipe.CreateServerPipe(pipeName, direction, allowMultipleInstances));
	}

	public void WaitForClient()
	{
		NativePipe.ConnectServerPipe(handle);
	}
}

public class ClientPipe : PipeHandle
{
	public ClientPipe(IntPtr handle) : base(handle)
	{
	}

	public static ClientPipe Open(string pipeName, FileAccess direction, int connectTimeout = 1000)
	{
		return new ClientPipe(NativePipe.OpenPipe(pipeName, direction, connectTimeout));
	}

	public static FileStream OpenFileStream(string pipeName, FileAccess direction, int connectTimeout = 1000)
	{
		// The handle is opened overlapped because the FileStream is created asynchronous (last
		// argument true); the SafeFileHandle owns it, so disposing the FileStream closes the
		// handle.
		return new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(NativePipe.OpenPipe(pipeName, direction, connectTimeout, true), true), direction, 64 * 1024, true);
	}
}
