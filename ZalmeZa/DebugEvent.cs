/*
 * Turns a named debug event and its JSON body into a typed object and back. Create builds a
 * StoppedEvent when the name is "stopped" and the body is a dictionary; every other case,
 * including a stopped event whose body is not a dictionary, becomes a RawEvent holding the body
 * unchanged. ToJson gives each type's body form.
 */
using MeldeTia.Tools;
using ZalmeZa.FileFormats;

public abstract class DebugEvent
{
    public abstract string EventName { get; }

    public abstract JSONObject ToJson();

    public static DebugEvent Create(string eventName, JSONObject body)
    {
        switch (eventName)
        {
            case "stopped":
                var d = body as JSONObject.Dictionary;
                if (d != null)
                {
                    // Breakpoint ids are read only when the value is a list; otherwise
                    // HitBreakpointIds stays null.
                    var brIds = d.TryLookupValue("hitBreakpointIds") as JSONObject.List;

                    int[] ids = null;

                    if (brIds != null)
                        ids = brIds.UnwrapInts();

                    return new StoppedEvent
                    {
                        ThreadId = d.TryGetInt32("threadId"),
                        Reason = d.TryGetString("reason"),
                        Description = d.TryGetString("description"),
                        PreserveFocusHint = d.TryGetBool("preserveFocusHint"),
                        Text = d.TryGetString("text"),
                        AllThreadsStopped = d.TryGetBool("allThreadsStopped"),
                        HitBreakpointIds = ids
                    };
                }

                break;
        }

        return new RawEvent(eventName, body);
    }

    public class StoppedEvent : DebugEvent
    {
        public string Reason;
        public string Description;
        public int? ThreadId;
        public bool? PreserveFocusHint;
        public string Text;
        public bool? AllThreadsStopped;
        public int[] HitBreakpointIds;
        public override string EventName => "stopped";

        /// <summary>
        /// Returns the first id, or null when the array is null or empty.
        /// </summary>
        public int? FirstHitBreakpointId()
        {
            if (!HitBreakpointIds.IsNullOrEmpty())
                return HitBreakpointIds[0];
            return null;
        }

        public override JSONObject ToJson()
        {
            // All seven keys are written whatever their values, with the ids wrapped back into a
            // list.
            return new JSONObject.Dictionary()
            {
                ["reason"] = Reason,
                ["description"] = Description,
                ["threadId"] = ThreadId,
                ["preserveFocusHint"] = PreserveFocusHint,
                ["text"] = Text,
                ["allThreadsStopped"] = AllThreadsStopped,
                ["hitBreakpointIds"] = JSONObject.List.WrapInts(HitBreakpointIds)
            };
        }
    }

    public class RawEvent : DebugEvent
    {
        public readonly string Label;
        public JSONObject Payload;

        public RawEvent(string label, JSONObject payload)
        {
            Label = label;
            Payload = payload;
        }

        public override string EventName => Label;
        /// <summary>
        /// Returns the stored Payload object itself, so callers share it with this event.
        /// </summary>
        public override JSONObject ToJson()
        {
            return Payload;
        }
    }
}
