using System.IO;
using System.Net.Sockets;

/// <summary>
/// The device of a low-level terminal whose endpoint is a TCP address (the Network endpoint
/// icon): TerminalConnection connects it with Create, reads and writes the socket through
/// OpenStream (a read returns what has arrived) and closes it with Clear, which ends the
/// blocking read.
/// </summary>
public class NetworkTerminalDevice : ITempWorkspace
{
	readonly string _Host;
	readonly int _Port;
	Stream _Stream;

	public NetworkTerminalDevice(string host, int port)
	{
		_Host = host;
		_Port = port;
	}

	public string Path
	{
		get { return _Host + ":" + _Port; }
	}

	public void Create()
	{
		var client = new TcpClient(_Host, _Port);
		_Stream = client.GetStream();
	}

	public void Clear()
	{
		_Stream?.Dispose();
	}

	public Stream OpenStream()
	{
		return _Stream;
	}

	public string GetPath(bool full)
	{
		return Path;
	}

	public void Dispose()
	{
		Clear();
	}
}
