/*
 * Frames messages as a Content-Length header, a blank line and a UTF-8 body. Send serializes,
 * writes header and body under one lock and flushes. Receive reads through a 64 KiB buffer whose
 * unread bytes lie between recvStart and recvEnd: ReadHeaderBlock scans for CR LF CR LF, the
 * length comes from the header, and ReadBlock returns the body from the buffer when it is already
 * there, otherwise from the stream.
 */
using System;
using System.IO;
using System.Text;

public class DapTransport : IDisposable
{
    private readonly Stream _stream;
    private readonly IEmitter logger;
    private readonly object sendLock = new object();

    public DapTransport(Stream stream, IEmitter logger = null)
    {
        _stream = stream;
        this.logger = logger;
    }

    public void Send(ProtocolMessage message)
    {
        var sContent = message.Serialize();

        logger?.Emit("DAP request: " + sContent);
        var b = Encoding.UTF8.GetBytes(sContent);

        // Length counts UTF-8 bytes, not characters: a body of "é" gives Content-Length: 2.
        var h = string.Format("{0} {1}\r\n\r\n", ContentLength, b.Length);
        var bHeader = Encoding.ASCII.GetBytes(h);

        // One lock around both writes keeps concurrent senders from interleaving one header with
        // another message's body.
        lock (sendLock)
        {
            _stream.Write(bHeader, 0, bHeader.Length);
            _stream.Write(b, 0, b.Length);
            _stream.Flush();
        }
    }

    const string ContentLength = "Content-Length:";

    const byte CR = 13, LF = 10;

    private readonly byte[] recvBuffer = new byte[64 * 1024];
    int recvStart = 0, recvEnd = 0;

    public ProtocolMessage Receive()
    {
        // The buffer doubles as the lock, since recvStart and recvEnd must change together with
        // its contents.
        lock (recvBuffer)
        {
            var header = ReadHeaderBlock();

            if (header == null)
                return null;

            int length = 0;
            foreach (var headerLine in header.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (headerLine.StartsWith(ContentLength, StringComparison.OrdinalIgnoreCase))
                {
                    // The first Content-Length line wins, matched case-insensitively; a value that
                    // does not parse leaves length 0, and null is returned.
                    int.TryParse(headerLine.Substring(ContentLength.Length).Trim(), out length);
                    break;
                }
            }

            if (length <= 0)
                return null;

            var body = ReadBlock(length);

            var sMsg = Encoding.UTF8.GetString(body.Array, body.Offset, body.Count);
            logger?.Emit("DAP reply: " + sMsg);
            return ProtocolMessage.Parse(sMsg);
        }
    }

    static int MoveDelimitedTextState(int state, byte b)
    {
        //State 0: no part of the delimiter has been seen yet

        if (state == 0)
        {
            if (b == CR)
                return 1;

            return 0;
        }

        //Odd states expect LF, even states expect CR. Any other byte resets the state.

        bool isOdd = (state & 1) != 0;

        // Tracing CR LF CR LF from state 0 gives states 1, 2, 3 and 4.
        if (b == (isOdd ? LF : CR))
            return state + 1;

        return 0;
    }

    string ReadHeaderBlock()
    {
        int crlfState = 0;
        while (true)
        {
            for (int i = 0; i < recvEnd - recvStart; ++i)
            {
                var bt = recvBuffer[recvStart + i];

                crlfState = MoveDelimitedTextState(crlfState, bt);

                //Only the full CR LF CR LF sequence terminates the header

                if (crlfState >= 4)
                {
                    // For "AB" followed by CR LF CR LF at recvStart, state 4 is reached at i = 5,
                    // so i - 3 = 2 characters "AB" are returned and recvStart moves 6 bytes, past
                    // the delimiter.
                    var ret = Encoding.ASCII.GetString(recvBuffer, recvStart, i - 3);
                    recvStart += i + 1;
                    return ret;
                }
            }

            if (recvEnd == recvBuffer.Length)
            {
                //Attempt compaction first

                var cc = recvEnd - recvStart; //Pending byte count

                // Unread bytes slide to the front to make room; if they already start at 0, the
                // full 64 KiB holds one unfinished header and reading stops with an exception.
                if (recvStart > 0)
                {
                    Array.Copy(recvBuffer, recvStart, recvBuffer, 0, cc); //Slide to the left
                    recvStart = 0;
                    recvEnd = cc;
                }
                else
                    throw new Exception($"Header too long: {recvBuffer.Length} bytes");
            }

            var read = _stream.Read(recvBuffer, recvEnd, recvBuffer.Length - recvEnd);
            if (read == 0) //EOF
                return null;

            recvEnd += read;
        }
    }

    ByteSegment ReadBlock(int length)
    {
        //Receive buffer layout:
        //[concatenation of previous undelivered messages and the latest reads][unused space]
        //recvStart ---------------------^                       recvEnd ---^

        int have = recvEnd - recvStart;

        if (have >= length)
        {
            //Return a part of recvBuffer

            var ret = new ByteSegment(recvBuffer, recvStart, length);
            recvStart += length;
            return ret;
        }
        else
        {
            var ret = new byte[length];
            if (have > 0)
                Array.Copy(recvBuffer, recvStart, ret, 0, have);

            // Here every buffered byte belongs to this body, so the buffer can be emptied and the
            // rest read straight into the new array.
            recvStart = recvEnd = 0;
            int left = length - have;

            int pos = have;
            if (left > 0)
                if (StreamHelper.ReadFully(_stream, ret, pos, left) < left)
                    throw new EndOfStreamException();

            return new ByteSegment(ret, 0, length);
        }
    }

    public void Dispose()
    {
        _stream?.Dispose();
    }
}
