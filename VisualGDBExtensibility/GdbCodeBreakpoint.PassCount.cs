using System;
using System.Globalization;
using ZalmeZa.Debugging;

namespace VisualGDBExtensibility
{
	public partial class GdbCodeBreakpoint
	{
		/// <summary>
		/// EqualTo and GreaterOrEqual let gdb ignore the first count - 1 hits (EqualTo then stops
		/// only once); Mod stops at every count-th hit through a counter in the condition.
		/// </summary>
		public void SetPassCount(BreakpointPassCountModeType mode, int count)
		{
			int ignore = mode == BreakpointPassCountModeType.EqualTo || mode == BreakpointPassCountModeType.GreaterOrEqual ? Math.Max(0, count - 1) : 0;
			process.RunCommand("-break-after " + Id + " " + ignore.ToString(CultureInfo.InvariantCulture));
			if (mode == BreakpointPassCountModeType.EqualTo)
				process.RunCommand("-interpreter-exec console " + GdbCommandRunner.Quote("enable count 1 " + Id));
			if (mode == BreakpointPassCountModeType.Mod && count > 0)
			{
				string counter = "$_bp" + Id + "_passes";
				process.RunCommand("-data-evaluate-expression " + GdbCommandRunner.Quote(counter + " = 0"));
				string condition = string.Format("(({0} = {0} + 1) % {1}) == 0", counter, count);
				if (!string.IsNullOrEmpty(Condition))
					condition = "(" + Condition + ") && " + condition;
				process.RunCommand("-break-condition " + Id + " " + condition);
			}
		}
	}
}
