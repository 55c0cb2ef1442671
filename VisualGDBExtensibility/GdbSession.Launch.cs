using ZalmeZa.Debugging;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// What a project hands to the session it launches: its settings file and profile, and how
	/// the session starts.
	/// </summary>
	public class GDBSessionLaunchOptions
	{
		public VisualGDB.ProjectSettingsFileInfo MainSettingsFile;
		public GDBEngineCoverageSet ProjectInfo;
		public DebugSessionStartMode SpecialStartMode;
	}

	/// <summary>
	/// The shell's handlers for a debug session's events.
	/// </summary>
	public class GDBHandlerCallbackSet
	{
	}

	public partial class GdbSession
	{
		public readonly GDBSessionLaunchOptions LaunchOptions;
		public readonly LiveWatchSession LiveWatch;

		/// <summary>
		/// A session that a project launches, with the live watch that polls it. With
		/// StartWithNoEntryStop the program runs on from its start, as with no entry point.
		/// </summary>
		public GdbSession(GDBSessionLaunchOptions options, GdbDebugEngine engine, LiveWatchSession liveWatch) : this(engine)
		{
			LaunchOptions = options;
			LiveWatch = liveWatch;
			if (options.SpecialStartMode == DebugSessionStartMode.StartWithNoEntryStop)
				engine.EntryPoint = null;
		}
	}
}
