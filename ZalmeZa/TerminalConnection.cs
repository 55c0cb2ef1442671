/*
 * Runs a device connection on background threads and reports state changes, received data and
 * write activity as events marshalled through the GUI dispatcher. Open starts a thread that
 * connects with retries, starts the writer loop and then reads until stopped. Write2 queues data
 * for the writer loop, which wakes on a semaphore released once per request. Dispose sets the stop
 * flags and releases the device, and every event raiser checks _IsDisposed so nothing is reported
 * after disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalmeZa.Terminal.LowLevel;

public class TerminalConnection : IDisposable
{
	class WriteRequest
	{
		public byte[] Data;
		public int Length;
	}

	public delegate void DataReceivedHandler(object sender, byte[] data, int length);
	public delegate void StateChangedHandler(object sender, ConnectionStateEnum state, string detailedMessage);
	readonly ITempWorkspace _Device;
	readonly TaskDispatcher _GUIInvoker;
	readonly int _MillisecondsToConnect;
	readonly ConnectionRegistry _Pool;

	bool _Initiated;
	bool _WasStopped;
	bool _DoStop;
	bool _IsDisposed;
	Thread _WriterThread;
	Thread _ReaderThread;

	ConnectionStateEnum _ConnectionState;

	Queue<WriteRequest> _PendingWrites = new Queue<WriteRequest>();
	/// <summary>
	/// Counts queued write requests, plus one extra release from Dispose to wake the writer loop so
	/// it can exit.
	/// </summary>
	Semaphore _WriteSemaphore = new Semaphore(0, int.MaxValue);

	public TerminalConnection(ITempWorkspace device, TaskDispatcher guiInvoker, int millisecondsToConnect = 0, ConnectionRegistry pool = null)
	{
		_Device = device;
		_GUIInvoker = guiInvoker;
		_MillisecondsToConnect = millisecondsToConnect;
		_Pool = pool;
		// The connection is registered in the pool as soon as it exists, before it is opened.
		_Pool?.Attach(this);
	}

	public override string ToString()
	{
		return _Device.GetPath(false);
	}

	void GUIInvoke(System.Action action)
	{
		_GUIInvoker.InvokeOrDispatch(action, ViewMode.Default);
	}

	void ConnectionThreadProc()
	{
		try
		{
			_ConnectionState = ConnectionStateEnum.Connecting;
			GUIInvoke(OnDataReceiverInitiated);
			var startTime = DateTime.Now;
			for (;;)
			{
				try
				{
					_Device.Create();
					break;
				}
				catch
				{
					// Retries about every 100 ms until _MillisecondsToConnect has elapsed. With
					// the default of 0, the first failure is rethrown, so only one attempt is
					// made.
					if ((DateTime.Now - startTime).TotalMilliseconds >= _MillisecondsToConnect || _IsDisposed)
						throw;  //Connect failed
					Thread.Sleep(100);
				}
			}
			_ConnectionState = ConnectionStateEnum.Connected;
			GUIInvoke(OnConnected);
		}
		catch (Exception ex)
		{
			//Connect failed
			_ConnectionState = ConnectionStateEnum.Failed;
			GUIInvoke(() =>
			{
				if (StateChanged != null && !_IsDisposed)
					StateChanged(this, _ConnectionState, ex.Message);
			});
			// On a failed connect the writer loop is never started.
			return;  //exit thread
		}

		// The thread stored in _ReaderThread runs the write loop; this thread goes on to do the
		// reading.
		_ReaderThread = new Thread(ReaderThreadProc);
		_ReaderThread.Start();

		try
		{
			var stream = _Device.OpenStream();
			byte[] buffer = new byte[1024];
			while (!_DoStop)
			{
				var len = stream.Read(buffer, 0, buffer.Length);
				if (len <= 0)
					break;
				// The data is copied into a new array because buffer is refilled by the next Read
				// while the dispatched handler may run later.
				var copy = new byte[len];
				for (int i = 0; i < len; i++)
					copy[i] = buffer[i];
				GUIInvoke(() =>
				{
					if (DataReceived != null && !_IsDisposed)
						DataReceived(this, copy, len);
				});
			}
		}
		catch
		{
		}
		try
		{
			// Runs when the stream ends, a read fails, or a stop is requested, before Disconnected
			// is reported.
			_Device.Clear();
		}
		catch
		{
		}

		_ConnectionState = ConnectionStateEnum.Disconnected;
		GUIInvoke(OnDisconnected);
	}

	void ReaderThreadProc()
	{
		while(!_DoStop)
		{
			// _WasStopped is true while waiting for data, so IsWriting reports false when idle.
			_WasStopped = true;
			GUIInvoke(OnConnectionStopped);
			_WriteSemaphore.WaitOne();
			if (_DoStop)
				break;
			_WasStopped = false;
			GUIInvoke(OnConnectionStarted);
			try
			{
				WriteRequest write;
				// The lock is needed because Write2 enqueues from other threads; each semaphore
				// pass removes exactly one request.
				lock (_PendingWrites)
					write = _PendingWrites.Dequeue();
				// A failed write is swallowed and the loop carries on with the next request.
				_Device.OpenStream().Write(write.Data, 0, write.Length);
			}
			catch
			{
			}
		}
	}

	public void Open()
	{
		// A second call does nothing, even after the connection has failed or disconnected.
		if (_Initiated)
			return;

		_Pool?.NotifyOpening(this);

		// The Connecting notification is raised synchronously on the caller's thread, before any
		// thread starts.
		StateChanged?.Invoke(this, ConnectionStateEnum.Connecting, null);
		_Initiated = true;

		_WriterThread = new Thread(ConnectionThreadProc);
		_WriterThread.Start();
	}

	public void Dispose()
	{
		_Pool?.Detach(this);
		_DoStop = true;
		// Wakes the writer loop so it sees _DoStop and exits.
		_WriteSemaphore.Release();
		try
		{
			_Device.Clear();
			_Device.Dispose();
		}
		catch
		{
		}
		// Set last, so events already queued for the GUI are dropped from here on.
		_IsDisposed = true;
	}

	public void Write2(byte[] buffer, int length)
	{
		lock(_PendingWrites)
			_PendingWrites.Enqueue(new WriteRequest() { Data = buffer, Length = length });
		_WriteSemaphore.Release();
	}

	public bool IsWriting
	{
		get { return !_WasStopped; }
	}

	public ISerialTransport AsSerialTransport
	{
		get { return _Device as ISerialTransport; }
	}

	public event EventHandler WriteActivity;

	void OnConnectionStopped()
	{
		if (WriteActivity != null && !_IsDisposed)
			WriteActivity(this, EventArgs.Empty);
	}

	void OnConnectionStarted()
	{
		if (WriteActivity != null && !_IsDisposed)
			WriteActivity(this, EventArgs.Empty);
	}

	public string GetName(bool full)
	{
		return _Device.GetPath(full);
	}

	public bool MatchesPort(string config)
	{
		// An empty config matches any connection; otherwise the device must be a serial transport
		// whose Path equals config.
		if (string.IsNullOrEmpty(config))
			return true;
		var dev = _Device as ISerialTransport;
		if (dev == null)
			return false;
		return dev.Path == config;
	}

	void OnDisconnected()
	{
		if (StateChanged != null && !_IsDisposed)
			StateChanged(this, _ConnectionState, null);
	}

	void OnConnected()
	{
		if (StateChanged != null && !_IsDisposed)
			StateChanged(this, _ConnectionState, null);
	}

	void OnDataReceiverInitiated()
	{
		if (StateChanged != null && !_IsDisposed)
			StateChanged(this, _ConnectionState, _Device.Path);
	}

	public event DataReceivedHandler DataReceived;

	public event StateChangedHandler StateChanged;

}
