/*
 * Drives a debug adapter through a DapClient by turning typed argument objects into JSON requests
 * and reading typed results back out of each response body. Incoming events named stopped, exited,
 * terminated or initialized are stored as LastEvent, advance a shared generation counter and wake
 * every blocked waiter. Subscribers then hear of them through Stopped, either inline or through a
 * worker when indication support was requested. A request sent with a wait flag blocks after
 * sending until that counter passes its value at send time, or until the connection closes.
 * Extension methods combine these requests into shortcuts such as fetching the top frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalmeZa.FileFormats;
using MeldeTia.Tools;

public class DebugAdapterClient : IDisposable
{
    /// <summary>
    /// Sends requests and reports received events and connection loss to the handlers attached in
    /// the constructor; disposed together with this client.
    /// </summary>
    private readonly DapClient _helper;
    /// <summary>
    /// Counts Resume calls; only the increment that reaches 1 selects configurationDone, and every
    /// later call sends an execution command.
    /// </summary>
    private int _numConfigurationDoneCalls;
    /// <summary>
    /// Null unless indicationSupported was true; in that case Stopped is raised from work queued
    /// here instead of inline.
    /// </summary>
    private OnDemandWorker _indicationPump;

    public DebugEvent LastEvent { get; private set; }

    public event Action<DebugEvent> Stopped;

    /// <summary>
    /// Wait handles of threads currently inside WaitForNextResume; guarded by _blockedResumeLock,
    /// as are LastEvent updates and _resumeGeneration.
    /// </summary>
    private readonly HashSet<ManualResetEvent> _blockedResumes = new HashSet<ManualResetEvent>();
    private readonly object _blockedResumeLock = new object();
    public DebugAdapterClient(DapTransport transport, bool indicationSupported = false)
    {
        _helper = new DapClient(transport);
        _helper.EventReceived += OnEventReceived;
        _helper.Closed += OnConnectionLostReceived;
        if (indicationSupported)
            _indicationPump = new OnDemandWorker(null);
    }

    /// <summary>
    /// On connection loss every waiter is woken; each then sees IsClosed in its loop and returns
    /// without a new event.
    /// </summary>
    private void OnConnectionLostReceived()
    {
        lock (_blockedResumeLock)
        {
            foreach (var s in _blockedResumes)
                s.Set();
        }
    }

    void OnEventReceived(ProtocolMessage m)
    {
        if (m is ProtocolMessage.EventMessage e)
        {
            // Only these four event names count as a resume point; other events and non-event
            // messages are ignored here.
            if (e.Event.EventName == "stopped" ||
                e.Event.EventName == "exited" ||
                e.Event.EventName == "terminated" ||
                e.Event.EventName == "initialized")
            {
				// Recording the event, advancing the generation and signalling waiters under one
				// lock means a waiter that checked the generation under the same lock cannot miss
				// this wake-up.
				lock (_blockedResumeLock)
				{
					LastEvent = e.Event;
					_resumeGeneration++;
					foreach (var r in _blockedResumes)
						r.Set();
				}
                // Subscribers run outside the lock; with a pump the call is only queued, and
                // LastEvent is read when the queued work runs.
                if (_indicationPump == null)
                    Stopped?.Invoke(LastEvent);
                else
                    _indicationPump.Enqueue(PassIndicationToClients);
            }
        }
    }

    /// <summary>
    /// Plain send with a default request context; callers treat the returned response as possibly
    /// null.
    /// </summary>
    ProtocolMessage.ResponseMessage Request(CommandRequest req)
    {
        return _helper.SendRequest(req, default(IRequestContext));
    }

	/// <summary>
	/// Number of recorded stop-like events; read and written only under _blockedResumeLock.
	/// </summary>
	private int _resumeGeneration;
    /// <summary>
    /// Returns LastEvent after sending; with waitForResume false this is whatever was last
    /// recorded, possibly an event from before this request.
    /// </summary>
    DebugEvent Request(CommandRequest req, bool waitForResume)
    {
        int gen;
        lock(_blockedResumeLock)
        {
            // The target is captured before sending so that an event arriving while the request is
            // still in flight counts. Example: at generation 4 the target is 5; if a stopped event
            // lands during Request, the counter reaches 5 and WaitForNextResume returns at once
            // instead of waiting for a sixth event.
            gen = _resumeGeneration + 1;
        }
        Request(req);
        if (waitForResume)
			WaitForNextResume(gen);
        return LastEvent;
    }

    private void WaitForNextResume(int untilGeneration, IRequestContext task = default(IRequestContext))
    {
        // One handle per wait, registered in _blockedResumes so both the event handler and the
        // connection-lost handler can set it.
        using(var r = new ManualResetEvent(false))
        {
            lock(_blockedResumeLock)
            {
                // Returns before registering when the connection is already closed or the target
                // generation was already reached.
                if(_helper.IsClosed)
                    return;
            
                if(_resumeGeneration >= untilGeneration)
                    return;
    
                _blockedResumes.Add(r);
            }
            try
            {
                // Re-checks after every wake-up, because the handle is set for any recorded event
                // and for connection loss; only a closed connection or the target generation ends
                // the loop.
                for (; ; )
				{
				    lock (_blockedResumeLock)
				    {
				        if (_helper.IsClosed)
				            return;

				        if (_resumeGeneration >= untilGeneration)
				            return;

				        // Reset happens under the lock after the checks: any earlier Set came with
				        // a generation bump the checks already saw, and any later Set comes after
				        // this Reset, so no wake-up is lost.
				        r.Reset();
				    }
                    // A default context is passed when the caller gives none, so waiting and
                    // cancellation depend entirely on what Wait and ThrowIfCancellationRequested do for
                    // that value.
                    task.Wait(r, -1);
                    task.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                // Removed before the using block disposes the handle, so later events no longer
                // set it.
                lock(_blockedResumeLock)
                {
                    _blockedResumes.Remove(r);
                }
            }
        }
    }

    /// <summary>
    /// Sends only adapterID, clientID, pathFormat and locale; by default blocks until the next
    /// recorded event, such as initialized.
    /// </summary>
    public void Initialize(RequestArguments.InitializeArguments caps, bool waitForInit = true)
    {
        JSONObject.Dictionary dict = new JSONObject.Dictionary()
        {
            ["adapterID"] = caps.AdapterId,
            ["clientID"] = caps.ClientId,
            ["pathFormat"] = caps.PathFormat,
            ["locale"] = caps.Locale
        };
        Request(new CommandRequest("initialize", dict), waitForInit);
    }

    /// <summary>
    /// Sent without waiting, and the response is discarded.
    /// </summary>
    public void Launch(RequestArguments.LaunchArguments prefs)
    {
        JSONObject.Dictionary dict = new JSONObject.Dictionary();
        dict["noDebug"] = prefs.NoDebug;
        dict["stopOnEntry"] = prefs.StopOnEntry;
        dict["program"] = prefs.Program;
        Request(new CommandRequest("launch", dict));
    }

    /// <summary>
    /// The very first call on a client sends configurationDone with no arguments and ignores kind,
    /// so a step asked for first is not performed; from the second call on, a null kind means
    /// continue.
    /// </summary>
    public DebugEvent Resume(ExecutionCommand kind = null, bool initializationDone = true)
    {
        if (System.Threading.Interlocked.Increment(ref _numConfigurationDoneCalls) == 1)
        {
            return Request(new CommandRequest("configurationDone", null), initializationDone);
        }
        var pars = kind ?? new ExecutionCommand.ContinueCommand();
        if (pars is ExecutionCommand.ContinueCommand cont)
        {
            // IsReverse picks reverseContinue over continue; both send threadId and singleThread
            // as given.
            return Request(new CommandRequest(cont.IsReverse ? "reverseContinue" : "continue", new JSONObject.Dictionary()
            {
                ["threadId"] = cont.ThreadId,
                ["singleThread"] = cont.SingleThread
            }), initializationDone);
        }
        else if (pars is ExecutionCommand.StepCommand st)
        {
            string cmd;
            // Granularity is sent as its lower-cased name, or null when unset.
            var pars2=new JSONObject.Dictionary()
            {
                ["threadId"] = st.ThreadId,
                ["singleThread"] = st.SingleThread,
                ["granularity"] = st.Granularity?.ToString().ToLower()
            };
            switch (st.Kind)
            {
                case ExecutionCommand.StepKind.Over:
                    cmd = "next"; break;
                case ExecutionCommand.StepKind.Into:
                    cmd = "stepIn";
                    // Only stepIn carries targetId, and only when one was supplied.
                    if(st.TargetId.HasValue)
                        pars2["targetId"] = st.TargetId.Value;
                    break;
                case ExecutionCommand.StepKind.Out:
                    cmd = "stepOut"; break;
                case ExecutionCommand.StepKind.Back:
                    cmd = "stepBack"; break;
                default:
                    throw new NotSupportedException($"Unsupported step kind: {st.Kind}");
            }

            return Request(new CommandRequest(cmd, pars2), initializationDone);
        }
        else
        {
            throw new NotSupportedException("Unsupported resume mode: "+pars.GetType().Name);
        }
    }

    public ResponseModels.SetBreakpointsResponse SetBreakpoints(RequestArguments.SetBreakpointsArguments par)
    {
        // Null breakpoints in the arguments are sent as null rather than as an empty list.
        var pt = Request(new CommandRequest("setBreakpoints", new JSONObject.Dictionary()
        {
            ["source"] = new JSONObject.Dictionary()
            {
                ["path"] = par.Source.Path,
                ["name"] = par.Source.Name
            },
            ["breakpoints"] = par.Breakpoints?.ArraySelect(x => new JSONObject.Dictionary()
            {
                ["line"] = x.Line,
                ["condition"] = x.Condition,
                ["hitCondition"] = x.HitCondition,
                ["logMessage"] = x.LogMessage,
                ["column"] = x.Column

            }),
            ["sourceModified"] = par.SourceModified
        }));

        // A null response, a body that is not an object or a missing breakpoints list all yield an
        // empty array rather than null.
        var bps = (pt?.Body as JSONObject.Dictionary)?.TryLookupValue("breakpoints") as JSONObject.List;
        
        if (bps?.Contents == null)
            return new ResponseModels.SetBreakpointsResponse() { Breakpoints = new ResponseModels.Breakpoint[] { } };
            

        // Entries that are not JSON objects are dropped, so the result can be shorter than the
        // list sent; Id and Line stay null when absent, while Verified falls back to false.
        var res = bps.Contents.OfType<JSONObject.Dictionary>().Select(bt => new ResponseModels.Breakpoint
        {
            Id = bt.TryGetInt32("id"),
            Verified = bt.TryGetBool("verified").GetValueOrDefault(),
            Message = bt.TryGetString("message"),
            Line = bt.TryGetInt32("line")
        }).ToArray();
        return new ResponseModels.SetBreakpointsResponse() { Breakpoints = res };
    }

    public ResponseModels.ThreadInfo[] GetThreads()
    {
        // A null or malformed response yields an empty array; a thread without an id gets 0.
        var pt = Request(new CommandRequest("threads", null));
        var bps = (pt?.Body as JSONObject.Dictionary)?.TryLookupValue("threads") as JSONObject.List;
        if(bps?.Contents == null)
            return new ResponseModels.ThreadInfo[]{};

        var res = bps.Contents.OfType<JSONObject.Dictionary>().Select(th => new ResponseModels.ThreadInfo
        {
            Id = th.TryGetInt32("id").GetValueOrDefault(),
            Name=th.TryGetString("name")
        }).ToArray();
        return res;
    }

    public ResponseModels.StackTraceResponse GetStackTrace(RequestArguments.StackTraceArguments par)
    {
        var pt = Request(new CommandRequest("stackTrace", new JSONObject.Dictionary()
        {
            ["threadId"] = par.ThreadId,
            ["startFrame"] = par.StartFrame,
            ["levels"] = par.Levels
        }));

        // Uses the same empty-array fallback as the other queries, so callers such as
        // GetTopFrameId see no frames rather than a null list.
        var frames = (pt?.Body as JSONObject.Dictionary)?.TryLookupValue("stackFrames") as JSONObject.List;
        if (frames?.Contents == null)
            return new ResponseModels.StackTraceResponse { Frames = new ResponseModels.StackFrame[] { } };

        // Every frame gets a Source object even when the entry has no source, in which case Path
        // and Name are null; a missing id or line becomes 0.
        var res = frames.Contents.OfType<JSONObject.Dictionary>().Select(entry => new ResponseModels.StackFrame
        {
            Id = entry.TryGetInt32("id").GetValueOrDefault(),
            Name = entry.TryGetString("name"),

            Source = new ResponseModels.Source
            {
                Path = (entry.TryLookupValue("source") as JSONObject.Dictionary)?.TryGetString("path"),
                Name = (entry.TryLookupValue("source") as JSONObject.Dictionary)?.TryGetString("name")
            },

            Line = entry.TryGetInt32("line").GetValueOrDefault()
        }).ToArray();

        return new ResponseModels.StackTraceResponse { Frames = res };
    }

    public ResponseModels.ScopesResponse GetScopes(RequestArguments.ScopesArguments par)
    {
        var pt = Request(new CommandRequest("scopes", new JSONObject.Dictionary()
        {
            ["frameId"] = par.FrameId
        }));
        // Unlike threads and stack traces, a missing scopes response throws, though a body without
        // scopes still gives an empty array.
        if (pt == null)
            throw new Exception("No response from scopes request");
        var frames = (pt.Body as JSONObject.Dictionary)?.TryLookupValue("scopes") as JSONObject.List;
        if (frames?.Contents == null)
            return new ResponseModels.ScopesResponse { Scopes = new ResponseModels.Scope[] { } };

        var res = frames.Contents.OfType<JSONObject.Dictionary>().Select(entry => new ResponseModels.Scope
        {
            Name = entry.TryGetString("name"),
            PresentationHint = entry.TryGetString("presentationHint"),
            VariablesReference = entry.TryGetInt32("variablesReference").GetValueOrDefault(),
            NamedVariables = entry.TryGetInt32("namedVariables"),
            IndexedVariables = entry.TryGetInt32("indexedVariables"),
            Expensive = entry.TryGetBool("expensive").GetValueOrDefault()
        }).ToArray();

        return new ResponseModels.ScopesResponse { Scopes = res };
    }

    public ResponseModels.EvaluateResponse Evaluate(RequestArguments.EvaluateArguments par)
    {
        var pt = Request(new CommandRequest("evaluate", new JSONObject.Dictionary()
        {
            ["expression"] = par.Expression,
            ["frameId"] = par.FrameId,
            ["context"] =par.Context
        }));
        // The only query here that also checks Success, throwing with the adapter's message when
        // it is false.
        if (pt == null)
            throw new Exception("No response from evaluate request");
        if(!pt.Success)
            throw new Exception("Evaluate failed: "+pt.ErrorMessage);
        var res=(pt.Body as JSONObject.Dictionary);
        // Missing fields stay null, except variablesReference, which becomes 0.
        return new ResponseModels.EvaluateResponse
        {
            Result = res?.TryGetString("result"),
            Type = res?.TryGetString("type"),
            VariablesReference = res?.TryGetInt32("variablesReference") ?? 0,
            NamedVariables = res?.TryGetInt32("namedVariables"),
            IndexedVariables = res?.TryGetInt32("indexedVariables"),
            MemoryReference = res?.TryGetString("memoryReference")
        };
    }

    public ResponseModels.VariablesResponse GetVariables(RequestArguments.VariablesArguments par)
    {
        var pt = Request(new CommandRequest("variables", new JSONObject.Dictionary()
        {
            ["variablesReference"] = par.VariablesReference,
            ["filter"] = par.Filter,
            ["start"] = par.Start,
            ["count"] = par.Count
        }));
        // A null response throws; entries that are not objects are skipped, and a missing
        // variablesReference becomes 0.
        if (pt == null)
            throw new Exception("No response from variables request");
        var vars = (pt.Body as JSONObject.Dictionary)?.TryLookupValue("variables") as JSONObject.List;
        if (vars?.Contents == null)
            return new ResponseModels.VariablesResponse { Variables = new ResponseModels.Variable2[] { } };

        var res = vars.Contents.OfType<JSONObject.Dictionary>().Select(entry => new ResponseModels.Variable2
        {
            Name = entry.TryGetString("name"),
            Value = entry.TryGetString("value"),
            Type = entry.TryGetString("type"),
            VariablesReference = entry.TryGetInt32("variablesReference").GetValueOrDefault(),
            NamedVariables = entry.TryGetInt32("namedVariables"),
            IndexedVariables = entry.TryGetInt32("indexedVariables")
        }).ToArray();

        return new ResponseModels.VariablesResponse { Variables = res };
    }

    /// <summary>
    /// Unlike Resume, the wait defaults to false, so by default this returns LastEvent at once
    /// without waiting for a stopped event.
    /// </summary>
    public DebugEvent Pause(RequestArguments.ThreadArguments par, bool initializationDone = false)
    {
        var pars = new JSONObject.Dictionary()
        {
            ["threadId"] = par.ThreadId,
        };
        return Request(new CommandRequest("pause", pars), initializationDone);
    }

	/// <summary>
	/// waitForResponse is used as the wait flag, so with the default true the call blocks until the
	/// next recorded event or until the connection closes.
	/// </summary>
	public void Disconnect(RequestArguments.DisconnectArguments par, bool waitForResponse=true)
	{
    	var pars = new JSONObject.Dictionary()
    	{
        	["restart"] = par.Restart,
        	["terminateDebuggee"] = par.TerminateDebuggee,
        	["suspendDebuggee"] = par.SuspendDebuggee
    	};
    	Request(new CommandRequest("disconnect", pars), waitForResponse);
	}

	/// <summary>
	/// Sends only restart; as with Disconnect, waitForResponse decides whether to block for the
	/// next recorded event.
	/// </summary>
	public void Terminate(RequestArguments.RestartArguments par, bool waitForResponse)
	{
    	var pars = new JSONObject.Dictionary()
    	{
        	["restart"] = par.Restart
    	};
    	Request(new CommandRequest("terminate", pars), waitForResponse);
	}

    public void Dispose()
    {
        _helper?.Dispose();
        if (_indicationPump != null)
            _indicationPump.Dispose();
    }

    /// <summary>
    /// Runs as queued pump work; exceptions thrown by subscribers are caught and discarded here, so
    /// they do not leave this method.
    /// </summary>
    private void PassIndicationToClients()
    {
        try
        {
            Stopped?.Invoke(LastEvent);
        }
        catch
        {
        }
    }

}
public static class DebugAdapterExtensions
	{
		/// <summary>
		/// sourceReference is sent as ThreadId with Levels 1, so only the top frame is requested;
		/// an empty frame list throws.
		/// </summary>
		public static int GetTopFrameId(this DebugAdapterClient c, int sourceReference)
		{
			var lst = c.GetStackTrace(new RequestArguments.StackTraceArguments() {ThreadId = sourceReference, Levels = 1});
			if (lst.Frames.IsNullOrEmpty())
				throw new Exception("No stack frames returned");
			return lst.Frames[0].Id;
		}

		/// <summary>
		/// Same request as GetTopFrameId, but returns the frame's line, which is 0 when the adapter
		/// gave none.
		/// </summary>
		public static int GetTopFrameLine(this DebugAdapterClient c, int sourceReference)
		{
			var lst = c.GetStackTrace(new RequestArguments.StackTraceArguments() {ThreadId = sourceReference, Levels = 1});
			if (lst.Frames.IsNullOrEmpty())
				throw new Exception("No stack frames returned");
			return lst.Frames[0].Line;
		}

		/// <summary>
		/// Evaluates in the repl context and returns only Result; Evaluate throws when the request
		/// fails.
		/// </summary>
		public static string EvaluateInRepl(this DebugAdapterClient c, string text, int frameId)
		{
			return c.Evaluate(new RequestArguments.EvaluateArguments()
			{
				Expression = text,
				FrameId = frameId,
				Context = "repl"
			}).Result;
		}
public static void PauseThread(this DebugAdapterClient c, bool initializationDone, int? threadId=null)
{
    // A null threadId leaves ThreadId at the ThreadArguments default.
    RequestArguments.ThreadArguments par = threadId.HasValue ? new RequestArguments.ThreadArguments() { ThreadId = threadId } : new RequestArguments.ThreadArguments();
    c.Pause(par, initializationDone);
}

		/// <summary>
		/// hasConsolePort selects terminate; otherwise disconnect is sent with TerminateDebuggee
		/// false. Either way, initializationDone is passed on as the request's wait flag.
		/// </summary>
		public static void TerminateOrDisconnect(this DebugAdapterClient c, bool hasConsolePort, bool initializationDone=false)
{
    if (hasConsolePort)
    {
        c.Terminate(new RequestArguments.RestartArguments(), initializationDone);
        return;
    }

    var dr = new RequestArguments.DisconnectArguments();
    dr.TerminateDebuggee = false;

    c.Disconnect(dr, initializationDone);
}
	}
