/*
 * Turns a JSON debug request into typed objects: a request mode, optional step parameters, and
 * breakpoints, subroutine triggers and subroutines keyed by their IDs. Parse reads the text with
 * JsonReader, finds each section by key and builds the nested types. It skips list entries that
 * are not JSON objects, and trigger or step kinds it does not recognise. Each trigger's Matches
 * method tests a source file and line, an address, or a function name against its own criterion.
 * Subroutines hold DebugStep records in list order; these are plain data whose fields are filled
 * from the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class DebugRequest
{
	public RequestMode Mode;

	public StepParameters2? StepParameters;

	public Dictionary<string, Breakpoint> Breakpoints = new();//ID->value
	public Dictionary<string, SubroutineTrigger> SubroutineTriggers = new();//ID->value
	public Dictionary<string, Subroutine> Subroutines = new();//ID->value

	/// <summary>
	/// Returns null when the parsed top-level value is not a JSON object. A missing, empty or
	/// unknown mode throws, as does a breakpoint without an ID or mode. Other absent fields fall
	/// back to null, zero or an enum's first member.
	/// </summary>
	public static DebugRequest? Parse(string source)
	{
		var dict = JsonReader.ParseLines(source) as ZalmeZa.FileFormats.JSONObject.Dictionary;
		if (dict == null)
			return null;

		var res = new DebugRequest();

		var mode = dict.TryGetString("mode");
		if (mode == null)
		{
			//Sometimes, Visual Studio wraps the dictionary into another dictionary
			if (dict.Contents.Count == 1)
			{
				// Only one level is unwrapped, and only when the outer object has exactly one
				// entry whose value is itself an object. Otherwise the second lookup reads the
				// same dictionary again and still finds no mode.
				var firstItem = dict.Contents.FirstOrDefault();
				if (firstItem.Value is ZalmeZa.FileFormats.JSONObject.Dictionary second)
					dict = second;
			}
			mode = dict.TryGetString("mode");
		}
		// An empty string is rejected here just like a missing key, so the enum lookup below never
		// sees it.
		if (string.IsNullOrEmpty(mode))
			throw new Exception("Missing mode for the debug request");

		// The lookup ignores case, so "step" and "STEP" both give RequestMode.Step. A name that
		// yields no enum value throws, and the message includes the offending text.
		res.Mode = EnumLookup<RequestMode>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(mode) ?? throw new Exception("Invalid request mode: " + mode);

		var stepParametersDict = dict.TryLookupValue("stepParameters") as ZalmeZa.FileFormats.JSONObject.Dictionary;
		if (stepParametersDict != null)
			res.StepParameters = new StepParameters2(
				EnumLookup<StepParameters2.Granularity2>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(stepParametersDict.TryGetString("granularity")) ?? default,
				EnumLookup<StepParameters2.StepMode2>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(stepParametersDict.TryGetString("stepMode")) ?? default,
				EnumLookup<StepParameters2.EndCondition2>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(stepParametersDict.TryGetString("endCondition")) ?? default,
				stepParametersDict.TryGetString("expression"),
				stepParametersDict.TryGetString("file"),
				stepParametersDict.TryGetInt32("line") ?? 0);

		var breakpointsJsonList = dict.TryLookupValue("breakpoints") as ZalmeZa.FileFormats.JSONObject.List;
		// Entries that are not JSON objects are skipped by OfType. A later breakpoint with an ID
		// already seen replaces the earlier one, because the indexer assignment overwrites.
		if (breakpointsJsonList?.Contents != null)
			foreach (var jsonBP in breakpointsJsonList.Contents.OfType<ZalmeZa.FileFormats.JSONObject.Dictionary>())
			{
				var bpId = jsonBP.TryGetString("id") ?? throw new Exception("Found a breakpoint without an ID");
				var bp = new Breakpoint()
				{
					Id = bpId,
					Mode = EnumLookup<Breakpoint.BreakpointMode>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(jsonBP.TryGetString("mode")) ?? throw new Exception($"Breakpoint '{bpId}' does not have a mode"),
					File = jsonBP.TryGetString("file"),
					Line = jsonBP.TryGetInt32("line") ?? default,
					AddressExpression = jsonBP.TryGetString("addressExpression"),
					SubroutineId = jsonBP.TryGetString("subroutineId"),
					IsEnabled = jsonBP.TryGetBool("isInitiallyEnabled") ?? true,
					StopDescription = jsonBP.TryGetString("stopDescription")
				};
				res.Breakpoints[bpId] = bp;
			}

		var subroutineTriggersJsonList = dict.TryLookupValue("subroutineTriggers") as ZalmeZa.FileFormats.JSONObject.List;
		if (subroutineTriggersJsonList?.Contents != null)
			foreach (var jsonTrigger in subroutineTriggersJsonList.Contents.OfType<ZalmeZa.FileFormats.JSONObject.Dictionary>())
			{
				var triggerMode = jsonTrigger.TryGetString("mode");
				SubroutineTrigger? trigger = null;
				// The trigger kind is compared without regard to case. An absent or unrecognised
				// mode leaves trigger null, so the entry is dropped without any error.
				if (string.Equals(triggerMode, "SourceRange", StringComparison.OrdinalIgnoreCase))
				{
					var t = new SubroutineTrigger.SourceRangeTrigger()
					{
						SourceFile = jsonTrigger.TryGetString("sourceFile")
					};

					// A lineRange of "10-20" sends the piece "10" to FirstLine and "20" to
					// LastLine.
					RangeFromString(jsonTrigger.TryGetString("lineRange"), out t.FirstLine, out t.LastLine);

					trigger = t;
				}
				else if (string.Equals(triggerMode, "AddressRange", StringComparison.OrdinalIgnoreCase))
				{
					var t = new SubroutineTrigger.AddressRangeTrigger();
					RangeFromString(jsonTrigger.TryGetString("addressRange"), out t.StartAddress, out t.EndAddress);
					trigger = t;
				}
				else if (string.Equals(triggerMode, "FunctionName", StringComparison.OrdinalIgnoreCase))
				{
					trigger = new SubroutineTrigger.FunctionNameTrigger()
					{
						FunctionName = jsonTrigger.TryGetString("functionName")
					};
				}
				if (trigger != null)
				{
					trigger.Id = jsonTrigger.TryGetString("id");
					trigger.SubroutineId = jsonTrigger.TryGetString("subroutineId");
					trigger.FrameFilter = EnumLookup<SubroutineTrigger.FrameFilter2>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(jsonTrigger.TryGetString("frameFilter")) ?? default;
					// A trigger without an ID is built but never stored. A repeated ID keeps the
					// last trigger read.
					if (trigger.Id != null)
						res.SubroutineTriggers[trigger.Id] = trigger;
				}
			}

		var subroutinesJSONList = dict.TryLookupValue("subroutines") as ZalmeZa.FileFormats.JSONObject.List;
		if (subroutinesJSONList?.Contents != null)
			foreach (var jsonSubroutine in subroutinesJSONList.Contents.OfType<ZalmeZa.FileFormats.JSONObject.Dictionary>())
			{
				var subroutine = new Subroutine()
				{
					Id = jsonSubroutine.TryGetString("id"),
				};

				var stepsJSONList = jsonSubroutine.TryLookupValue("steps") as ZalmeZa.FileFormats.JSONObject.List;
				if (stepsJSONList?.Contents != null)
					foreach (var jsonStep in stepsJSONList.Contents.OfType<ZalmeZa.FileFormats.JSONObject.Dictionary>())
					{
						// Steps are appended in the order they appear in the list. A step whose
						// kind matches none of the names below is skipped silently.
						var stepType = jsonStep.TryGetString("step");
						if (string.Equals(stepType, "RecordLocals", StringComparison.OrdinalIgnoreCase))
							subroutine.Steps.Add(
								new DebugStep.RecordLocalsStep()
								{
									Range = EnumLookup<DebugStep.RecordLocalsStep.FrameRange>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(jsonStep.TryGetString("frameRange")) ?? default
								});
						else if (string.Equals(stepType, "ReadMemory", StringComparison.OrdinalIgnoreCase))
							subroutine.Steps.Add(
								new DebugStep.ReadMemoryStep()
								{
									AddressExpression = jsonStep.TryGetString("addressExpression"),
									SizeExpression = jsonStep.TryGetString("sizeExpression"),
									ElementType = EnumLookup<DebugStep.ReadMemoryStep.ElementType2>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(jsonStep.TryGetString("elementType")) ?? default
								});
						else if (string.Equals(stepType, "RecordExpression", StringComparison.OrdinalIgnoreCase))
							subroutine.Steps.Add(
								new DebugStep.RecordExpressionStep()
								{
									Expression = jsonStep.TryGetString("expression"),
									RecursionDepth = jsonStep.TryGetInt32("recursionDepth") ?? default
								});
						else if (string.Equals(stepType, "EnableBreakpoint", StringComparison.OrdinalIgnoreCase))
							subroutine.Steps.Add(
								new DebugStep.EnableBreakpointStep()
								{
									BreakpointId = jsonStep.TryGetString("breakpointId"),
								});
						else if (string.Equals(stepType, "DisableBreakpoint", StringComparison.OrdinalIgnoreCase))
							subroutine.Steps.Add(
								new DebugStep.DisableBreakpointStep()
								{
									BreakpointId = jsonStep.TryGetString("breakpointId"),
								});
						else if (string.Equals(stepType, "SelectFrame", StringComparison.OrdinalIgnoreCase))
							subroutine.Steps.Add(
								new DebugStep.SelectFrameStep()
								{
									FrameLevel = jsonStep.TryGetInt32("frameLevel") ?? default,
									Mode = EnumLookup<DebugStep.SelectFrameStep.FrameSelectMode>.CaseInsensitiveEnumLookup.ParseEnumIgnoreCase(jsonStep.TryGetString("mode")) ?? default,
								});
						else if (string.Equals(stepType, "StopUnconditionally", StringComparison.OrdinalIgnoreCase))
							subroutine.Steps.Add(
								new DebugStep.StopUnconditionallyStep()
								{
									Message = jsonStep.TryGetString("message")
								});
						else if (string.Equals(stepType, "StopIf", StringComparison.OrdinalIgnoreCase))
							subroutine.Steps.Add(
								new DebugStep.StopIfStep()
								{
									Expression = jsonStep.TryGetString("expression"),
									Message = jsonStep.TryGetString("message")
								});
					}

				// A subroutine without an ID is discarded together with its steps. A repeated ID
				// keeps the last one read.
				if (subroutine.Id != null)
					res.Subroutines[subroutine.Id] = subroutine;
			}
		return res;
	}

	/// <summary>
	/// Splits on either "-" or ".." and reads only the first two pieces; any further pieces are
	/// ignored. Because empty pieces are removed, "-20" yields the single piece "20", which goes to
	/// first while last stays 0. A lone value behaves the same way, giving a range that neither
	/// trigger type can match.
	/// </summary>
	static void RangeFromString(string? str, out ulong first, out ulong last)
	{
		// Both bounds start at 0, and a missing, empty or unparsable string leaves them there.
		// With first = last = 0 the half-open address range matches nothing.
		first = last = 0;
		if (string.IsNullOrEmpty(str))
			return;

		var splits = str.Split(new string[] { "-", ".." }, StringSplitOptions.RemoveEmptyEntries);
		if (splits.Length > 0)
			StringHelpers.TryParseUnsigned(splits[0].Trim(), out first);
		if (splits.Length > 1)
			StringHelpers.TryParseUnsigned(splits[1].Trim(), out last);
	}

	public enum RequestMode
	{
		Run,
		Step,
		Pause,
	}

	/// <summary>
	/// Immutable: every field is readonly and set only through the constructor, which Parse calls
	/// with values from the stepParameters object.
	/// </summary>
	public struct StepParameters2
	{
		public readonly Granularity2 Granularity;
		public readonly StepMode2 StepMode;
		public readonly EndCondition2 EndCondition;
		public readonly string? Expression;
		public readonly string? File;
		public readonly int Line;
		public StepParameters2(Granularity2 granularity, StepMode2 mode, EndCondition2 endCondition, string? expression, string? file, int line)
		{
			Granularity = granularity;
			StepMode = mode;
			EndCondition = endCondition;
			Expression = expression;
			File = file;
			Line = line;
		}

		public enum Granularity2
		{
			Line,
			Instruction,
		}
		public enum StepMode2
		{
			None,
			Single,
		}
		public enum EndCondition2
		{
			Immediate,
			Return,
			Jump,
		}
	}

	public class Breakpoint
	{
		public string? Id;
		public BreakpointMode Mode;

		public string? File;
		public int Line;

		public string? AddressExpression;

		public string? SubroutineId;
		/// <summary>
		/// Parse sets this to true when isInitiallyEnabled is absent. A Breakpoint created
		/// elsewhere without setting it starts as false.
		/// </summary>
		public bool IsEnabled;

		public string? StopDescription;

		public enum BreakpointMode
		{
			Stop,
			Trace,
		}
	}

	public abstract class SubroutineTrigger
	{
		public string? Id;
		public string? SubroutineId;

		public FrameFilter2 FrameFilter;

		/// <summary>
		/// Each subclass tests only its own criterion and ignores the other arguments. Of the
		/// three, only AddressRangeTrigger reads currentAddress.
		/// </summary>
		public abstract bool Matches(string sourceFile, int sourceLine, string? subroutineName, ulong? currentAddress);

		public enum FrameFilter2
		{
			Default,
			Visible,
		}

		public class SourceRangeTrigger : SubroutineTrigger
		{
			public string? SourceFile;
			public ulong FirstLine, LastLine;

			public override bool Matches(string sourceFile, int sourceLine, string? subroutineName, ulong? currentAddress)
			{
				// File names are compared as whole strings, ignoring case. So a relative path
				// never equals an absolute path to the same file.
				if (!string.Equals(sourceFile, SourceFile, StringComparison.OrdinalIgnoreCase))
					return false;
				
				// The range is closed: LastLine is included, so "10-20" matches lines 10
				// through 20. A negative sourceLine casts to a huge unsigned value and so never
				// falls inside a parsed range.
				return (UInt64?)sourceLine >= FirstLine && (UInt64?)sourceLine <= LastLine;
			}
		}

		public class AddressRangeTrigger : SubroutineTrigger
		{
			public ulong StartAddress, EndAddress;

			public override bool Matches(string sourceFile, int sourceLine, string? subroutineName, ulong? currentAddress)
			{
				// A null address never matches, so this trigger cannot fire when no address is
				// passed.
				if (!currentAddress.HasValue)
					return false;

				// EndAddress is excluded, unlike the source-line range.
				return currentAddress.Value >= StartAddress &&
					currentAddress.Value < EndAddress;
			}
		}

		public class FunctionNameTrigger : SubroutineTrigger
		{
			public string? FunctionName;
			public override bool Matches(string sourceFile, int sourceLine, string? subroutineName, ulong? currentAddress)
			{
				// An exact, case-insensitive match is tried first. Because string.Equals treats
				// two nulls as equal, a null FunctionName matches a null subroutineName here.
				if (string.Equals(FunctionName, subroutineName, StringComparison.OrdinalIgnoreCase))
					return true;

				// Otherwise the name is cut at its first '(' and trailing spaces are trimmed, so
				// "Foo (int x)" compares as "Foo". A name without '(' gets no second comparison.
				int opening = subroutineName?.IndexOf('(') ?? -1;
				return opening != -1 && string.Equals(FunctionName, subroutineName!.Substring(0, opening).TrimEnd(), StringComparison.OrdinalIgnoreCase);
			}
		}
	}

	/// <summary>
	/// Parse fills these records from step objects. Enum and int fields it cannot read keep their
	/// defaults: Current, Byte, Absolute and 0.
	/// </summary>
	public abstract class DebugStep
	{
		public class RecordLocalsStep : DebugStep
		{
			public FrameRange Range;

			public enum FrameRange
			{
				Current,
				All,
			}
		}

		public class ReadMemoryStep : DebugStep
		{
			public string? AddressExpression;
			public string? SizeExpression;
			public ElementType2 ElementType;

			public enum ElementType2
			{
				Byte,
				Short,
				Int,
				Long,
				UnsignedByte,
				UnsignedShort,
				UnsignedInt,
				UnsignedLong,
				Float,
				Double,
			}
		}

		public class RecordExpressionStep : DebugStep
		{
			public string? Expression;
			public int RecursionDepth;
		}

		public class EnableBreakpointStep : DebugStep
		{
			public string? BreakpointId;
		}

		public class DisableBreakpointStep : DebugStep
		{
			public string? BreakpointId;
		}

		public class SelectFrameStep : DebugStep
		{
			public int FrameLevel;
			public FrameSelectMode Mode;

			public enum FrameSelectMode
			{
				Absolute,
				Relative
			}
		}

		public class StopUnconditionallyStep : DebugStep
		{
			public string? Message;
		}

		public class StopIfStep : DebugStep
		{
			public string? Expression;
			public string? Message;
		}
	}

	public class Subroutine
	{
		public string? Id;
		/// <summary>
		/// Starts as an empty list, so a subroutine with no steps key has zero steps rather than a
		/// null list.
		/// </summary>
		public List<DebugStep> Steps = new();
	}
}
