using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using ZalmeZa.FileFormats;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class JsonTests
	{
		public class Target
		{
			public string Name;
			public int Port;
			[JsonProperty("alias", true)]
			public string[] Tags;
			public Dictionary<string, string> Env;
			public bool Enabled;
			public long Size;
			public double Scale;
			public float Ratio;
			public short Offset;
			public byte Level;
			public DayOfWeek Day;
		}

		[Fact]
		public void SerializedObjectsParseAndDeserializeBack()
		{
			var target = new Target { Name = "board \"A\"\n", Port = 2331, Tags = new[] { "x", "y" }, Env = new Dictionary<string, string>(), Enabled = true, Size = 1L << 40, Scale = -0.25, Ratio = 0.5f, Offset = -3, Level = 200, Day = DayOfWeek.Friday };
			string text = JsonSerializer.Serialize(target);

			var json = (JSONObject.Dictionary)JsonReader.Parse(text);
			json["Env"] = JsonReader.Parse("{ \"K\": \"V\", \"N\": 1 }");
			Assert.Equal("y", ((JSONObject.String)json.TryLookupByPath("alias[1]")).Value);
			var back = JsonSerializer.Deserialize<Target>(json);
			Assert.Equal(target.Name, back.Name);
			Assert.Equal(2331, back.Port);
			Assert.True(back.Enabled);
			Assert.Equal(1L << 40, back.Size);
			Assert.Equal(-0.25, back.Scale);
			Assert.Equal(0.5f, back.Ratio);
			Assert.Equal(-3, back.Offset);
			Assert.Equal(200, back.Level);
			Assert.Equal(DayOfWeek.Friday, back.Day);
			Assert.Equal(new[] { "x", "y" }, back.Tags);
			Assert.Equal("V", back.Env["K"]);
			Assert.Equal("1", back.Env["N"]);
		}

		[Fact]
		public void ParseLinesDropsCommentsAndReadsNumbers()
		{
			// A culture with a decimal comma must not change how the numbers read.
			var culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			JSONObject.Dictionary json;
			try
			{
				json = (JSONObject.Dictionary)JsonReader.ParseLines("{\n // comment\n \"url\": \"http://x//y\", \"n\": -12, \"h\": 0x1F, \"f\": 1.5, \"b\": true, \"z\": null\n}");
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}

			Assert.Equal("http://x//y", json.TryGetString("url"));
			Assert.Equal(-12, json.TryGetInt32("n"));
			Assert.Equal(31, json.TryGetInt32("h"));
			Assert.Equal(1.5, ((JSONObject.Float)json.TryLookupValue("f")).Value);
			Assert.True(json.TryGetBool("b"));
			Assert.IsType<JSONObject.Null>(json.TryLookupValue("z"));

			var nested = JsonReader.Parse("{\"a\": [], \"b\": {}, \"c\": [1, [2e3, \"\\u00e9\\n\"]]}");
			Assert.Empty(((JSONObject.List)nested.TryLookupByPath("a")).Contents ?? new JSONObject[0]);
			Assert.Empty(((JSONObject.Dictionary)nested.TryLookupByPath("b")).Contents);
			Assert.Equal(2000.0, ((JSONObject.Float)nested.TryLookupByPath("c[1][0]")).Value);
			Assert.Equal("\u00e9\n", nested.TryLookupByPath("c[1][1]").ToString());
		}

		[Fact]
		public void PathSettersBuildTheTreeTheFormatterWrites()
		{
			var root = new JSONObject.Dictionary();
			root.TrySetByPath("a.b[0].c", "v");
			root.TrySetByPath("a.n", 5);

			string text = root.Format(JSONObject.FormatFlags.SuppressWhitespaces);
			var again = JsonReader.Parse(text);
			Assert.Equal("v", again.TryLookupByPath("a.b[0].c").ToString());
			Assert.Equal("5", again.TryLookupByPath("a.n").ToString());
			Assert.Null(again.TryLookupByPath("a.b[1]"));
			Assert.Equal(text, JsonReader.Parse(root.Format()).Format(JSONObject.FormatFlags.SuppressWhitespaces));
		}

		[Fact]
		public void DapMessagesCrossTheTransportFramed()
		{
			var stream = new MemoryStream();
			var transport = new DapTransport(stream);
			var args = new JSONObject.Dictionary { ["expression"] = "x + 1", ["frameId"] = 7 };
			transport.Send(new ProtocolMessage.RequestMessage(4, new CommandRequest("evaluate", args)));
			transport.Send(new ProtocolMessage.EventMessage(5, DebugEvent.Create("stopped", JsonReader.Parse("{\"reason\":\"breakpoint\",\"threadId\":1,\"hitBreakpointIds\":[3]}"))));
			transport.Send(new ProtocolMessage.ResponseMessage(6, 4, "evaluate", true) { Body = new JSONObject.Dictionary { ["result"] = "42" } });

			stream.Position = 0;
			var request = (ProtocolMessage.RequestMessage)transport.Receive();
			Assert.Equal(4, request.SequenceNumber);
			Assert.Equal("evaluate", request.Request.Command);
			Assert.Equal("x + 1", ((JSONObject.Dictionary)request.Request.GetArguments()).TryGetString("expression"));
			var stopped = (DebugEvent.StoppedEvent)((ProtocolMessage.EventMessage)transport.Receive()).Event;
			Assert.Equal(3, stopped.FirstHitBreakpointId());
			Assert.Equal("breakpoint", stopped.Reason);
			var response = (ProtocolMessage.ResponseMessage)transport.Receive();
			Assert.True(response.Success);
			Assert.Equal("42", ((JSONObject.Dictionary)response.Body).TryGetString("result"));
			Assert.Null(transport.Receive());
		}
	}
}
