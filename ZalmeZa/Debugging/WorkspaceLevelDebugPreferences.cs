/*
 * Holds workspace-wide debugger preferences for stack frame loading and CPU register sets. Both
 * groups are created on construction, so a new instance never has either group null.
 */
namespace ZalmeZa.Debugging
{
	public class WorkspaceLevelDebugPreferences
	{
		public class StackFramePreferences
		{
			/// <summary>
			/// Defaults are batches of 50 frames and a total of 1000.
			/// </summary>
			public int IncrementalBatchSize = 50;
			public int TotalFrameLimit = 1000;
		}
		public class CPURegisterPreferences
		{
			public string[] EnabledOptionalSets;
			public string[] FavoriteRegisters;
		}

		public StackFramePreferences StackFrames = new StackFramePreferences();
		public CPURegisterPreferences CPURegisters = new CPURegisterPreferences();
	}
}
