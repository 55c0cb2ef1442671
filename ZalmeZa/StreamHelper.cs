/*
 * Stream and socket helpers that keep calling Read, Receive or Send until a count is met or zero
 * comes back. It also has a reader for length-prefixed payloads and writers for LEB128
 * variable-length integers. ReadPayload reads a 4-byte length and then the body, moving large
 * bodies in CopyProgress.BufferSize chunks. SocketTransport builds its Read and Write on the
 * socket loops.
 */
using System;
using System.IO;
using System.Net.Sockets;

public static class StreamHelper
{
    /// <summary>
    /// Returns less than count only when Read returns zero, so callers compare the result with
    /// count to detect truncation.
    /// </summary>
    public static int ReadFully(this Stream stream, byte[] buffer, int offset, int count)
    {
        int r = 0;
        while (r < count) 
        {
            int n = stream.Read(buffer, offset + r, count - r);
            if (n <= 0)
                break;
            r += n;
        }
        return r;
    }

    public static byte[] ReadPayload(this Stream stream)
    {
        byte[] lengthData = new byte[4];
        if (ReadFully(stream, lengthData, 0, 4) != lengthData.Length)
            throw new IOException("Failed to read payload size");

        // The length is decoded in BitConverter's platform byte order, so the writer must use the
        // same order.
        int payloadLength = BitConverter.ToInt32(lengthData, 0);
        if (payloadLength < 0)
            throw new IOException("Invalid payload size");

        // A payload of up to 262144 bytes is read into an exact-size array. A larger one goes
        // through a fixed chunk into a MemoryStream, so memory grows only as data actually
        // arrives.
        if (payloadLength <= CopyProgress.BufferSize)
        {
            byte[] payload = new byte[payloadLength];
            if (ReadFully(stream, payload, 0, payloadLength) != payloadLength)
                throw new IOException("Failed to read payload");
            return payload;
        }

        using (var collected = new MemoryStream(CopyProgress.BufferSize))
        {
            byte[] chunk = new byte[CopyProgress.BufferSize];
            int remaining = payloadLength;
            while (remaining > 0)
            {
                int toRead = Math.Min(chunk.Length, remaining);
                if (ReadFully(stream, chunk, 0, toRead) != toRead)
                    throw new IOException("Failed to read payload");
                collected.Write(chunk, 0, toRead);
                remaining -= toRead;
            }
            return collected.ToArray();
        }
    }

    /// <summary>
    /// Writes signed LEB128: seven bits per byte, low bits first, with the high bit set while more
    /// bytes follow. It stops once the rest of the value is all sign bits and bit 0x40 of the last
    /// byte agrees. So 63 gives 0x3F, 64 gives 0xC0 0x00 and -1 gives 0x7F.
    /// </summary>
    public static void WriteVarInt(this Stream os, long value)
    {
        bool more;
        do
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;

            more = (value != 0 || (b & 0x40) != 0) && (value != -1 || (b & 0x40) == 0);
            if (more)
                b |= 0x80;
            os.Write(new byte[] { b }, 0, 1);
        } while (more);
    }

    public static void WriteVarInt(this BinaryWriter os, long value)
    {
        WriteVarIntCore(os, value, true);
    }

    /// <summary>
    /// When signed is false, it writes unsigned LEB128 with a logical shift, so the loop ends even
    /// for negative values, which take ten bytes; 300 gives 0xAC 0x02.
    /// </summary>
    public static void WriteVarIntCore(this BinaryWriter os, long value, bool signed)
    {
        bool more;
        do
        {
            byte b = (byte)(value & 0x7F);
            if (signed)
            {
                value >>= 7;
                more = (value != 0 || (b & 0x40) != 0) && (value != -1 || (b & 0x40) == 0);
            }
            else
            {
                value = (long)((ulong)value >> 7);
                more = value != 0;
            }
            if (more)
                b |= 0x80;

            os.Write(b);

        } while (more);
    }

    public static void WriteBytes(this Stream stream, byte[] data)
    {
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Returns less than count when Receive returns zero, which on a stream socket means the peer
    /// has closed the connection.
    /// </summary>
    public static int ReceiveFully(this Socket socket, byte[] buffer, int offset, int count)
    {
        int r = 0;
        while (r < count) 
        {
            int n = socket.Receive(buffer, offset + r, count - r, SocketFlags.None);
            if (n <= 0)
                break;
            r += n;
        }
        return r;
    }

    public static int SendFully(this Socket socket, byte[] buffer, int offset, int count)
    {
        int r = 0;
        while (r < count) 
        {
            int n = socket.Send(buffer, offset + r, count - r, SocketFlags.None);
            if (n <= 0)
                break;
            r += n;
        }
        return r;
    }

    public static int ReceiveFully(this Socket socket, byte[] buffer)
    {
        return ReceiveFully(socket, buffer, 0, buffer.Length);
    }
}
