using System.Linq;
using ZalmeZa.FileFormats;
using ZalmeZa.Tools.CallableTools;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class ToolRegistryTests
	{
		public class Session
		{
			public string Log = "";
		}

		public enum Mode
		{
			Fast = 1,
			Thorough = 2,
		}

		[GptFlowQualifier("Code")]
		public class CodeTools : IHandlerBase<Session>
		{
			[GtFlowDescription("Finds a symbol")]
			public string Find(Session session, [GtFlowDescription("The name")] string name, int limit = 3, Mode mode = Mode.Fast)
			{
				session.Log += "find;";
				return name + ":" + limit + ":" + mode;
			}

			public string Fail(Session session) => throw new System.InvalidOperationException("no");

			public string Skipped(Session session, int[] values) => "";

			public int NotATool(Session session) => 0;
		}

		[GtFlowDescription("Opens a file")]
		public class OpenFile : ReflectedToolCallArgs<Session>
		{
			public string Path;
			public bool Preview;
			public OpenFile(ToolCallBase call) : base(call) { }
		}

		static FunctionToolCall Call(string json) => new FunctionToolCall((JSONObject.Dictionary)JsonReader.Parse(json));

		[Fact]
		public void ToolSchemasComeFromReflectionAndCallsReachTheHandler()
		{
			var builder = new ToolRegistry().CreateBuilder<Session>();
			builder.BindHandler(new CodeTools());
			builder.BindCallable(call => new OpenFile(call));
			var tools = builder.CreateBinding();

			Assert.Equal(new[] { "Code_Find", "Code_Fail", "OpenFile" }, tools.Dictionaries.Select(d => d.TryLookupByPath("function.name").ToString()));
			var find = tools.Dictionaries[0];
			Assert.Equal("Finds a symbol", find.TryLookupByPath("function.description").ToString());
			Assert.Equal("integer", find.TryLookupByPath("function.parameters.properties.limit.type").ToString());
			Assert.Equal("thorough", find.TryLookupByPath("function.parameters.properties.mode.enum[1]").ToString());
			Assert.Equal("The name", find.TryLookupByPath("function.parameters.properties.name.description").ToString());
			Assert.Equal(new[] { "name" }, ((JSONObject.List)find.TryLookupByPath("function.parameters.required")).Contents.Select(c => c.ToString()));

			var session = new Session();
			var call = Call("{\"id\":\"c1\",\"function\":{\"name\":\"code_find\",\"arguments\":\"{\\\"name\\\":\\\"main\\\",\\\"mode\\\":\\\"THOROUGH\\\"}\"}}");
			((IToolCallSink<Session>)tools.Query(call)).Handle(session);
			Assert.Equal("main:0:Thorough", call.Reply);
			Assert.Equal("find;", session.Log);

			var failing = Call("{\"function\":{\"name\":\"Code_Fail\"}}");
			((IToolCallSink<Session>)tools.Query(failing)).Handle(session);
			Assert.StartsWith("***", failing.Reply);

			var openCall = Call("{\"function\":{\"name\":\"openfile\",\"arguments\":{\"Path\":\"a.c\",\"Preview\":true}}}");
			var open = (OpenFile)tools.Query(openCall);
			Assert.Equal("openfile(Path=a.c, Preview=true)", openCall.FormatCall());
			Assert.Equal("a.c", open.Path);
			Assert.True(open.Preview);
			Assert.Null(tools.Query(Call("{\"function\":{\"name\":\"Code_Skipped\"}}")));
		}
	}
}
