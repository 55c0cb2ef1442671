/*
 * Tracks a set of terminal connections so that all of them can be disposed together. Connections
 * add themselves when constructed or opened and remove themselves when disposed.
 */
using System.Collections.Generic;
using System.Linq;

public class ConnectionRegistry
{
	readonly HashSet<TerminalConnection> _PooledConnections = new HashSet<TerminalConnection>();

	public void DisposeAll()
	{
		// The loop runs over a copy because each Dispose calls Detach, which removes the item from
		// the set. Errors from one connection are swallowed so the rest still get disposed.
		foreach (var c in _PooledConnections.ToList())
			try
			{
				c.Dispose();
			}
			catch
			{

			}
		_PooledConnections.Clear();
	}

	internal void Attach(TerminalConnection conn)
	{
		_PooledConnections.Add(conn);
	}

	internal void Detach(TerminalConnection conn)
	{
		_PooledConnections.Remove(conn);
	}

	internal void NotifyOpening(TerminalConnection conn)
	{
		// Adding is idempotent because the set ignores a connection that is already present.
		_PooledConnections.Add(conn);
	}

	public override string ToString()
	{
		return string.Format("{0} connections", _PooledConnections.Count);
	}
}
