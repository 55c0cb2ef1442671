/*
 * Runs request and response exchanges over a DapTransport with one background reader thread.
 * SendRequest registers a PendingRequest under a new sequence number, sends, and blocks until the
 * reader matches a response by RequestSequence and signals it; every other message goes to
 * EventReceived. The requests dictionary is the shared state and is touched only under its own
 * lock. When the reader stops, IsClosed is set, all waiters are released with no response, and
 * Closed is raised.
 */
using System;
using System.Threading;
using System.Collections.Generic;

public class DapClient : IDisposable
{
    readonly DapTransport channel;
    readonly Thread thread;
    volatile bool shutdownRequested;
    /// <summary>
    /// Incremented atomically, so the first request gets sequence 1 and concurrent callers never
    /// share a number.
    /// </summary>
    int requestCounter;

    public event Action<ProtocolMessage> EventReceived;
    public event Action Closed;

    public bool IsClosed { get; private set; }

    class PendingRequest
    {
        public ProtocolMessage.ResponseMessage Response;
        /// <summary>
        /// Set by SetResponse, or by the reader's shutdown with Response still null.
        /// </summary>
        public readonly ManualResetEvent Arrived = new ManualResetEvent(false);

        public void SetResponse(ProtocolMessage.ResponseMessage msg)
        {
            Response = msg;
            Arrived.Set();
        }
    }

    readonly Dictionary<int, PendingRequest> requests = new Dictionary<int, PendingRequest>();

    public DapClient(DapTransport channel)
    {
        this.channel = channel;

        thread = new Thread(ThreadProc) { IsBackground = true };
        thread.Start();
    }

    public ProtocolMessage.ResponseMessage SendRequest(CommandRequest command, IRequestContext cancel = default)
    {
        // The worker thread is the one that delivers responses, so a wait started on it could
        // never be signaled.
        if (Thread.CurrentThread.ManagedThreadId == thread.ManagedThreadId)
            throw new InvalidOperationException("Running commands from the DAP worker thread is not supported");

        if (IsClosed)
            throw new InvalidOperationException("Cannot execute command because the DAP channel is closed");

        var rid = Interlocked.Increment(ref requestCounter);
        var response = new PendingRequest();
        // Registered before Send so a reply that arrives at once still finds its waiter.
        lock (requests)
            requests[rid] = response;
        try
        {
            channel.Send(new ProtocolMessage.RequestMessage(rid, command));

            if (!cancel.IsValid)
                response.Arrived.WaitOne();
            else
            {
                // Any result other than Signaled defers to the context's cancellation check; if
                // that does not throw, whatever Response holds, possibly null, is returned.
                if (cancel.Wait(response.Arrived, -1) != IRequestContext.WaitResult.Signaled)
                    cancel.ThrowIfCancellationRequested();
            }

            return response.Response;
        }
        finally
        {
            // Removal here covers cancellation and exceptions; the reader also removes the entries
            // it answers.
            lock (requests)
                requests.Remove(rid);
        }
    }

    void ThreadProc()
    {
        try
        {
            while (!shutdownRequested)
            {
                try
                {
                    ProtocolMessage msg;
                    try
                    {
                        msg = channel.Receive();
                    }
                    catch (Exception ex) when (!(ex is WriterException))
                    {
                        // A read error cannot be recovered from, so it ends the loop; a body that
                        // does not parse leaves the framing intact and is skipped below.
                        return;
                    }
                    // Null comes from end of stream or from a header without a usable
                    // Content-Length; both end the loop.
                    if (msg == null)
                        return;

                    if (msg is ProtocolMessage.ResponseMessage rsp)
                    {
                        PendingRequest req;
                        lock (requests)
                        {
                            if (requests.TryGetValue(rsp.RequestSequence, out req))
                                requests.Remove(rsp.RequestSequence);
                        }

                        // A response whose sequence has no waiter, such as one whose caller has
                        // already left, is dropped.
                        if (req != null)
                            req.SetResponse(rsp);
                    }
                    else
                    {
                        EventReceived?.Invoke(msg);
                    }
                }
                catch (Exception)
                {
                    // Errors while handling a message are swallowed and the loop goes on; once
                    // shutdown is requested they end it.
                    if (shutdownRequested)
                        return;
                }
            }
        }
        finally
        {
            IsClosed = true;
            lock (requests)
            {
                foreach (var rq in requests.Values)
                    rq.Arrived.Set();
                requests.Clear();
            }

            try
            {
                Closed?.Invoke();
            }
            catch
            {
            }
        }
    }

    public void Dispose()
    {
        // The flag is set first so that an error the worker hits once the transport is gone ends
        // its loop instead of being swallowed.
        shutdownRequested = true;
        channel?.Dispose();
    }
}
