/*
 * Declares the debugger's persisted option groups, each tied by its attribute to a settings path
 * such as Debugger\Call Stack, with field initializers supplying the defaults. Nested structs
 * marked Expanded group related options, for example per-column visibility flags.
 * DebuggerExpressionSettings also keeps two value-formatting profiles and picks one of them
 * through GetEffectiveFormattingOptions.
 */
using System.Collections.Generic;

namespace ZalmeZa.Debugging
{
	[PersistedSection(@"Debugger\Call Stack")]
	public class CallStackPreferences
	{
		public bool ShowFunctionArguments;
		public bool TrimTemplateSpecializations;
		public bool HighlightInactiveFrames = true;

		public struct FrameColumnPreferences
		{
			public bool Size;
			public bool MemoryRange;
			public bool AccumulatedSize;
			public bool Target;
		}

		[Expanded]
		public FrameColumnPreferences Columns;
		/// <summary>
		/// The XmlIgnore attribute makes XmlSerializer skip this field, so it is left out of any
		/// XML that serializer produces.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool SuspendUpdates;
	}

	[PersistedSection(@"Debugger\Threads")]
	public class ThreadViewPreferences
	{
		public struct ThreadColumnPreferences
		{
			public bool Location;
		}

		[Expanded]
		public ThreadColumnPreferences Columns = new ThreadColumnPreferences { Location = true };
	}

	[PersistedSection(@"Debugger\Expressions")]
	public class DebuggerExpressionPreferences
	{
		public int DetailPopupWidth = 800;
		public int DetailPopupHeight = 400;

		public bool UseExtendedFormat;
		public bool AutoCompleteWatchExpressions = true;

		public struct DebuggerTooltipPreferences
		{
			public bool ShowTypeColumn;
		}

		[Expanded]
		public DebuggerTooltipPreferences Tooltips;
	}
}

namespace ZalmeZa.Debugging
{
	/// <summary>
	/// This class uses PersistedSetting rather than PersistedSection, with the same
	/// Debugger\Expressions path as DebuggerExpressionPreferences. The two page-name constants
	/// repeat the two parts of that path.
	/// </summary>
	[PersistedSetting(@"Debugger\Expressions")]
	public class DebuggerExpressionSettings
	{
		public const string Level1PageName = "Debugger";
		public const string Level2PageName = "Expressions";

		public string ExtendedValueFormatName = "Show Hexadecimal Values";

		[Expanded]
		public PortableValueFormattingOptions MainValueFormat = new PortableValueFormattingOptions() { PrimaryRadix = 10, FPDecimalPlaces = 2, MaximumStringLength = 50 };
		[Expanded]
		public PortableValueFormattingOptions ExtendedValueFormat = new PortableValueFormattingOptions() { PrimaryRadix = 16, FPDecimalPlaces = 0, MaximumStringLength = 50 };

		/// <summary>
		/// Returns ExtendedValueFormat (radix 16, no decimal places) when useExtended is true, and
		/// MainValueFormat (radix 10, two decimal places) otherwise. Both profiles set
		/// MaximumStringLength to 50.
		/// </summary>
		public PortableValueFormattingOptions GetEffectiveFormattingOptions(bool useExtended)
		{
			if (useExtended)
				return ExtendedValueFormat;
			else
				return MainValueFormat;
		}

		public int MaximumExpressionSearchDepth = 10;

		public struct DebuggerTooltipOptions
		{
			public int MaxHeight, MaxNameWidth, MaxValueWidth, MaxTypeWidth;
		}

		[Expanded]
		public DebuggerTooltipOptions Tooltips = new DebuggerTooltipOptions
			{
				MaxHeight = 600,
				MaxNameWidth = 200,
				MaxValueWidth = 400,
				MaxTypeWidth = 200,
			};
	}

	[PersistedSection("Debugger\\Live Watch")]
	public class LiveWatchPreferences
	{
		[DisplayInfo("Default update interval", "Specifies the default update interval (in msec) for live variables")]
		public int UpdateInterval = 100;

		[DisplayInfo("Suspend during breakpoints", "If checked, live watch updates will be suspended while the debugger is at a breakpoint")]
		public bool SuspendDuringBreakpoints = true;

		public bool ClearValuesBeforeEntryPoint = true;
	}

	[PersistedSection(@"Debugger\Graphs")]
	public class DebuggerGraphPreferences
	{
		public int TrailingWindowSize;
		public int GraphUpdateInterval = 200;

		public string EnabledRangeFunctions = "*";

		public int IntroHintMask;
	}

	[PersistedSection(@"Debugger\Disassembly")]
	public class DisassemblyViewPreferences
	{
		public bool ShowAutomatically = true;
		public int RegisterSearchDistance = 1;
	}
}
