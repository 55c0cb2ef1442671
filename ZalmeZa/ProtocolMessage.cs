/*
 * Models the three message kinds of the debug adapter protocol plus a catch-all, and converts them
 * to and from JSON text. Parse reads seq and type from a JSON object and hands the whole
 * dictionary to the matching subclass's Create. Serialize asks the subclass for its payload and
 * adds seq and type on top. Unknown types keep the entire parsed dictionary so it can be written
 * back out.
 */
using System.Collections.Generic;
using ZalmeZa.FileFormats;

public abstract class ProtocolMessage
{
	/// <summary>
	/// Written as seq; set to -1 after parsing a message that had none.
	/// </summary>
	public readonly int SequenceNumber;
	public abstract string MessageType { get; }
	protected abstract JSONObject.Dictionary BuildPayload();

	protected ProtocolMessage(int seq)
	{
		SequenceNumber = seq;
	}

	/// <summary>
	/// seq and type are added after BuildPayload, so they overwrite any keys of the same name; the
	/// text is produced with whitespace suppressed.
	/// </summary>
	internal string Serialize()
	{
		var dict = BuildPayload();
		dict["seq"] = SequenceNumber;
		dict["type"] = MessageType;
		return dict.Format(JSONObject.FormatFlags.SuppressWhitespaces);
	}

	public static ProtocolMessage Parse(string msg)
	{
		// Text whose root is not a JSON object yields null; a missing or unrecognised type yields
		// an UnknownMessage.
		if (JsonReader.Parse(msg) is JSONObject.Dictionary dict)
		{
			var seq = dict.TryGetInt32("seq") ?? -1;
			var type = dict.TryGetString("type");
			switch(type)
			{
				case RequestMessage.RequestTypeName:
					return RequestMessage.Create(seq,dict);
				case ResponseMessage.ResponseTypeName:
					return ResponseMessage.Create(seq, dict);
				case EventMessage.EventTypeName:
					return EventMessage.Create(seq, dict);
				default:
					return new UnknownMessage(seq, type, dict);
			}
		}
		else
			return null;
	}

	public class RequestMessage : ProtocolMessage
	{
		public const string RequestTypeName = "request";
		public CommandRequest Request;
		public override string MessageType => RequestTypeName;

		public RequestMessage(int seq, CommandRequest request) : base(seq)
		{
			Request = request;
		}

		protected override JSONObject.Dictionary BuildPayload()
		{
			return new JSONObject.Dictionary
			{
				["command"] = Request.Command,
				["arguments"] = Request.GetArguments()
			};
		}

		internal static RequestMessage Create(int seq, JSONObject.Dictionary dict)
		{
			var command = dict.TryGetString("command");
			// arguments may be any JSON value or may be absent, and is kept as it is.
			var args = dict.TryLookupValue("arguments");
			return new RequestMessage(seq, new CommandRequest(command, args));
		}
	}

	public class ResponseMessage : ProtocolMessage
	{
		public const string ResponseTypeName = "response";
		public int RequestSequence;
		public string CommandName;

		public bool Success;
		public string ErrorMessage;
		public JSONObject Body;
		public override string MessageType => ResponseTypeName;
		
		public ResponseMessage(int seq, int reqSeq, string cmd, bool success) : base(seq)
		{
			RequestSequence = reqSeq;
			CommandName = cmd;
			Success = success;
		}

		protected override JSONObject.Dictionary BuildPayload()
		{
			// message and body keys are written even when their values are null.
			return new JSONObject.Dictionary
			{
				["request_seq"] = RequestSequence,
				["command"] = CommandName,
				["success"] = Success,
				["message"] = ErrorMessage,
				["body"] = Body
			};
		}

		internal static ResponseMessage Create(int seq, JSONObject.Dictionary dict)
		{
			// A missing request_seq becomes 0, and success is true only when the field is
			// literally true, so a missing flag reads as failure.
			var reqSeq = dict.TryGetInt32("request_seq").GetValueOrDefault();
			var cmd = dict.TryGetString("command");
			var success = dict.TryGetBool("success") == true;
			var message = dict.TryGetString("message");
			var body = dict.TryLookupValue("body");

			return new ResponseMessage(seq, reqSeq, cmd, success)
			{
				ErrorMessage = message,
				Body = body
			};
		}
	}

	public class EventMessage : ProtocolMessage
	{
		public const string EventTypeName = "event";
		public DebugEvent Event;

		public override string MessageType => EventTypeName;

		public EventMessage(int seq, DebugEvent evt) : base(seq)
		{
			Event = evt;
		}

		protected override JSONObject.Dictionary BuildPayload()
		{
			// The event name is stored under the key event, the same string as the type name,
			// which Create reads back from that key.
			return new JSONObject.Dictionary
			{
				[EventTypeName] = Event.EventName,
				["body"] = Event.ToJson()
			};
		}

		internal static EventMessage Create(int seq, JSONObject.Dictionary dict)
		{
			var type = dict.TryGetString(EventTypeName);
			var body = dict.TryLookupValue("body");
			// DebugEvent.Create receives the name and the raw body, and either may be null.
			return new EventMessage(seq, DebugEvent.Create(type, body));
		}
	}

	public class UnknownMessage : ProtocolMessage
	{
		public const string UnknownTypeName = "unknown";

		readonly string _type;
		public JSONObject.Dictionary Payload;

		public override string MessageType => _type;

		public UnknownMessage(int seq, string type, JSONObject.Dictionary dict) : base(seq)
		{
			_type = type;
			this.Payload = dict;
		}

		protected override JSONObject.Dictionary BuildPayload()
		{
			// Returns the stored dictionary itself, so Serialize writes seq and type into Payload.
			return Payload;
		}
	}
}
