using VisualGDBExtensibility;
using Xunit;

namespace MelriLor.Tests.Part001Gdb
{
	public class MIRecordTests
	{
		[Fact]
		public void RecordsKeepTokensNestedValuesEscapesAndOctalExitCodes()
		{
			MIRecord result = MIRecord.Parse("12^done,stack=[frame={level=\"0\",addr=\"0x10\"},frame={level=\"1\",func=\"main\"}],msg=\"a \\\"b\\\"\\n\"");
			Assert.Equal(MIRecordKind.Result, result.Kind);
			Assert.Equal(12, result.Token);
			Assert.Equal("main", ((MIValue.Tuple)result.Results.GetList("stack").Items[1]).GetString("func"));
			Assert.Equal(16UL, ((MIValue.Tuple)result.Results.GetList("stack").Items[0]).GetULong("addr"));
			Assert.Equal("a \"b\"\n", result.Results.GetString("msg"));

			MIRecord stop = MIRecord.Parse("*stopped,reason=\"exited\",exit-code=\"010\"");
			Assert.Equal(8, stop.ExitCode);
			Assert.Equal(0, MIRecord.Parse("*stopped,reason=\"exited-normally\"").ExitCode);
			Assert.Equal("total 30", MIRecord.Parse("total 30").Text);
			Assert.Equal(MIRecordKind.Other, MIRecord.Parse("^done,broken").Kind);
		}
	}
}
