/*
 * Runs an SSH session whose channels are all serviced by one background worker thread, and
 * forwards incoming forwarded channels to local TCP sockets. The worker repeatedly drains every
 * registered IReaderHandler under the Channels lock and waits briefly while there are none. It
 * stops on disposal or when a handler reports a socket error. Each forwarded channel becomes a
 * TcpForwarder, which registers itself with the session, sends channel data from the worker's
 * reads to its socket, and pumps socket data back into the channel on a thread of its own.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

public class ThreadedSshSession : SshSession
{
  const int s_TerminatedInLoop = -43;
  const int ErrorEagain = -37;

  private readonly Thread workerThread;
  private bool disposing;
  /// <summary>
  /// Kept in a field so the delegate handed to native code stays alive as long as the session does.
  /// </summary>
  private Ssh2Interop.DebugCallback forwardingCallback;
  public readonly bool SupportsTarTransfers;
  internal string ChannelName;
  private byte[] exchangeBuffer;
  public TcpClientFactory ConnectFactory;

  /// <summary>
  /// Where the remote sync agent was found on this host; null until a sync looks for it.
  /// </summary>
  public string AgentPath { get; set; }

  public ThreadedSshSession(Socket socket, string host, int port,
                     bool compress, bool supportsTarTransfers, ILogger2 logger)
    : base(socket, host, port, compress, logger)
  {
    forwardingCallback = new Ssh2Interop.DebugCallback(OnForwardedConnection);
    Ssh2Interop.Api.SessionCallbackSet(SessionHandle, 4, forwardingCallback);
    RequestPty = true;
    SupportsTarTransfers = supportsTarTransfers;
    workerThread = new Thread(WorkerThreadProc);
    workerThread.Start();
  }

  public bool IsActive
  {
    // IsActive is the same flag as RequestPty; OnForwardedConnection clears it when no local
    // socket can be opened.
    get { return RequestPty; }
    set { RequestPty = value; }
  }

  int ReadAllChannels() 
  {
  	// Thrown after Dispose so that WorkerThreadProc leaves its loop.
  	if (disposing) throw new OperationCanceledException();
  	List<ThreadStart> eventsToFire = new List<ThreadStart>();
    try 
    {
      lock (Channels)
      {
    	  if (Channels.Count == 0) return 0;
      	// 0x40000 is 262144 bytes.
      	if (null == exchangeBuffer) exchangeBuffer = new byte[0x40000]; // Only allocate when needed, and reuse already allocated each time
        int OverallResult;

      	long revisionBeforeChannelsUpdated;
			  // Passes over all channels repeat while a pass read any bytes, the channel list
			  // changed, or the traffic revision moved during the pass. A changed list stops the
			  // current pass early, since it can't be enumerated further. Only a quiet, stable
			  // pass ends the loop.
			  do 
			  {
			    revisionBeforeChannelsUpdated = TrafficCounters.Revision;//previous value is captured here because it may be changed further down in the loop
				  OverallResult = 0;
			    bool lacksInitSizes = false;
				  ChannelsChanged = false;
          foreach (IReaderHandler Connection in Channels) 
          {
          	Connection.Read2(ref exchangeBuffer, ref lacksInitSizes, ref OverallResult, eventsToFire);
						if (ChannelsChanged) break;
					  // A handler reporting a socket error ends reading with s_TerminatedInLoop,
					  // which makes the worker thread exit.
					  if (lacksInitSizes) return s_TerminatedInLoop;
          }
			  } while (ChannelsChanged || OverallResult != 0 || revisionBeforeChannelsUpdated != TrafficCounters.Revision);
				return ErrorEagain;
      }
    }
    finally 
    {
    	// Events gathered during the passes run here, after the Channels lock has been released.
    	foreach (var evt in eventsToFire) evt();
    }
  }

  private void WorkerThreadProc() 
  {
    while (true)
    {
      // OperationCanceledException ends the thread; any other exception is ignored and the loop
      // reads again.
      try
      {
      	int t = InvokeWithRetry(new LIBSSH2Action<int>(ReadAllChannels), Timeout.Infinite);
      	// With no channels, the thread waits up to 100 ms or until ChannelsAvailable is signalled.
      	if (0 == t) ChannelsAvailable.WaitOne(100, false);//no channels yet -> wait a little
      	if (t == s_TerminatedInLoop) break;
      }
      catch (OperationCanceledException) {break;}
      catch {}
    }
  }
 
  public override void Dispose()
  {
    // Set before the base cleanup so the worker's next ReadAllChannels throws and exits; Join then
    // waits for that exit.
    disposing = true;
    base.Dispose();
    workerThread.Join();
  }
  
  void OnForwardedConnection(IntPtr listener, IntPtr channel, string host, int port, IntPtr abstractPtr)
	{
  	TcpClient client = null;
		// Only the try block depends on RequestPty. A forwarder is created for every channel, and
		// one without a socket disposes itself on its first Read2 because IsConnected is false.
		if (RequestPty)
			try 
			{
			  if (ConnectFactory != null) 
			  {
			  	client = ConnectFactory();
			  }
			  else
			  {
			    client = new TcpClient("localhost", 6000);
			  }
			}
			catch {}
      // After one failed connection RequestPty stays false, so later forwarded channels don't try
      // to connect.
      if (null == client) RequestPty = false;
      var srv = new TcpForwarder(this, channel, client); // the object is already referenced by internal lists
	}

  public delegate TcpClient TcpClientFactory();
}

class TcpForwarder : ChannelBase, IReaderHandler
{
  const int ErrorSocketRecv = -43;

  TcpClient client;
  Thread receivingThread = null;
  long BytesSent = 0;
  long BytesReceived = 0;
  object lockme;

  internal TcpForwarder(
    SshSession session,
    IntPtr channel,
    TcpClient client) : base(session, channel)
  {      	
    try
    {
      // AddChannel's result is kept as the token RemoveChannel needs; Dispose nulls it so the
      // removal happens only once.
      lockme = sshSession.AddChannel(this);
      this.client = client;
      // NoDelay makes small writes go out at once instead of being batched.
      if (null != client) client.NoDelay = true;
      
      receivingThread = new Thread(ReceivingThreadProc);
      receivingThread.Start();
    }
    catch {}
  }

  public bool IsConnected { get { return client != null; } }

  public void Read2(ref byte[] buffer, ref bool socketError, ref int totalRead, List<ThreadStart> eventsToFireAfterUnlock)
  {
    // Each call moves one read of channel data to the socket and adds the count to totalRead,
    // which keeps ReadAllChannels looping while data flows; failed sends are ignored.
    int readFromChannel = sshSession.ReadChannelSimple(channelHandle, 0, buffer);
    
    if (ErrorSocketRecv == readFromChannel) socketError = true;
    if (readFromChannel > 0)
    {
      totalRead += readFromChannel;
      try
      {
        if (null != client)
        {
          client.Client.Send(buffer, readFromChannel, SocketFlags.None);
          BytesSent += readFromChannel;
        }
      }
      catch {}
    }
		// End of stream or a missing socket tears the forwarder down, which removes it from the
		// session's channels.
		if (IsEndOfStream || false == IsConnected) Dispose();
  }

  public override void Dispose()
  {
  	// Closing the socket first makes a blocked Receive in ReceivingThreadProc fail, so the Join
  	// below can return.
  	if (null != client) client.Close();
  	if (null != lockme)
  	{
  	  sshSession.RemoveChannel(lockme);
  	  lockme = null;
  	}
    base.Dispose();
    if (receivingThread != null)
      receivingThread.Join();
  }

  void ReceivingThreadProc()
  {
    const int BufferSize = 0x40000;
		byte[] ReceiveBuffer = new byte[BufferSize];
    try
    {
      while (true)
      {
        // Receive returns 0 when the peer closes; that, or any exception, ends the thread.
        int inCount = client.Client.Receive(ReceiveBuffer);
        if (inCount <= 0)
          break;
        sshSession.WriteChannelFully(channelHandle, 0, ReceiveBuffer, 0, inCount);
        BytesReceived += inCount;
      }
    }
    catch {}
  }
  
  public void CloseSocket()
  {
    try{client.Close();} catch {}
  }
}
