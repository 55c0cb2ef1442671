/*
 * Exposes a connected socket as a read/write pair whose calls loop until the full count is moved
 * or the socket returns zero; Dispose closes the socket.
 */
using System;
using System.Net.Sockets;

public class SocketTransport : IStreamPair, IDisposable 
{ 
    Socket socket;
    public SocketTransport(Socket socket)
    {
        this.socket = socket;
    }
    public void Dispose()
    {
        socket.Close();
    }
    public int Read(byte[] buffer, int offset, int count)
    {
        return StreamHelper.ReceiveFully(socket, buffer, offset, count);
    }
    public int Write(byte[] buffer, int offset, int count)
    {
        return StreamHelper.SendFully(socket, buffer, offset, count);
    }
}
