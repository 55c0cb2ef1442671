using System;
using System.Linq;
using ZalmeZa.Debugging;
using ZalmeZa.Debugging.Recording;
using Xunit;

namespace MelriLor.Tests.Part003a
{
	public class WatchGraphModelTests
	{
		[Fact]
		public void GraphSheetsKeepWatchedExpressionsInBandsAndSaveAndLoadThem()
		{
			var manager = new GraphSheetManager(default(GraphOverlaySettings));
			var motor = manager.AddSheet("Motor");
			var adc = manager.GetOrAddSheet("adc");
			Assert.Same(motor, manager.GetOrAddSheet("MOTOR"));
			Assert.Equal(new[] { "adc", "Motor" }, manager.Sheets.Select(s => s.Name));
			Assert.Throws<InvalidOperationException>(() => adc.Name = "motor");

			motor.AddExpression(new WatchExpressionRequest("speed"), null);
			motor.AddExpression(MemoryCastExpression.CreateWatchExpression("status", 0x20000010, 16, false), null);
			var status = motor.Nodes[1];
			status.MoveToAdjacentBand(true);
			Assert.Equal(new[] { 1, 1 }, motor.Bands.Select(b => b.Nodes2.Length));
			// Moving back empties the band it leaves, which goes.
			status.MoveToAdjacentBand(false);
			Assert.Equal(2, motor.Bands.Single().Nodes2.Length);

			// The sheets are saved with the settings, as XML.
			var xml = XmlSerializationHelper.ToBytes(manager.SaveGraphs());
			var loaded = new GraphSheetManager(default(GraphOverlaySettings));
			loaded.LoadGraphs(XmlSerializationHelper.FromBytes<DebuggerExpressionGraph[]>(xml));
			Assert.Equal(new[] { "adc", "Motor" }, loaded.Sheets.Select(s => s.Name));
			var expressions = loaded.FindSheet("motor").Nodes.Select(n => n.Variable.Expression).ToArray();
			Assert.Equal(new[] { "speed", "status" }, expressions.Select(e => e.UserFriendlyExpression));

			var cast = MemoryCastExpression.TryParse(expressions[1]).Value;
			Assert.Equal(("*((uint16_t*)0x20000010)", 0x20000010UL, 16, false, "uint16_t"), (expressions[1].EvaluatableExpression, cast.address, cast.bits, cast.signed, cast.TypeName));
			Assert.Null(MemoryCastExpression.TryParse(expressions[0]));
		}
	}
}
