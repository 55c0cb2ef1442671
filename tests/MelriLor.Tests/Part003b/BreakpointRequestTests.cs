using System.Linq;
using ZalmeZa.Debugging;
using ZalmeZa.Documents;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class BreakpointRequestTests
	{
		public class SavedBreakpoints
		{
			public PortableBreakpointRequest[] Requests;
		}

		[Fact]
		public void BreakpointRequestsSaveAsXmlAndNameTheirStopReason()
		{
			var saved = new SavedBreakpoints
			{
				Requests = new PortableBreakpointRequest[]
				{
					new PortableBreakpointRequest.BySourceLocation { Location = new DebuggerSourceLocation(new DocumentPath("/src/main.c", null, null), 12) },
					new PortableBreakpointRequest.BySymbol { SymbolName = "main" },
					new PortableBreakpointRequest.Data { KnownAddress = 0x2000 },
				},
			};
			var loaded = XmlSerializationHelper.FromXmlString<SavedBreakpoints>(XmlSerializationHelper.ToXmlString(saved)).Requests;

			Assert.Equal(new[] { "Breakpoint in main.c:12", "Function breakpoint in 'main'", "Data breakpoint at 0x2000" }, loaded.Select(r => r.FormatStopReason(true)));
			Assert.Equal("When value at 0x2000 changes", ((PortableBreakpointRequest.Data)loaded[2]).Label);
			Assert.Equal("Triggered a data breakpoint in 'buf[1]'", new PortableBreakpointRequest.Data { Expression = "buf[1]", KnownAddress = 1 }.FormatStopReason());
		}
	}
}
