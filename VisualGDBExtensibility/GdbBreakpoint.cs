using System;
using System.Collections.Generic;
using System.Globalization;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// What a breakpoint is set on; BuildCommand gives its -break-insert or -break-watch command.
	/// </summary>
	public abstract class BreakpointSpec
	{
		public abstract string BuildCommand();

		public class Source : BreakpointSpec
		{
			public readonly RawSourceLocation Location;
			public readonly string HostPath;

			public Source(RawSourceLocation location, string hostPath)
			{
				Location = location;
				HostPath = hostPath;
			}

			public override string BuildCommand()
			{
				return "-break-insert -f " + GdbCommandRunner.Quote(Location.File.Path + ":" + Location.OneBasedLine.ToString(CultureInfo.InvariantCulture));
			}
		}

		public class Symbol : BreakpointSpec
		{
			public readonly string Name;
			public readonly int Offset;
			public readonly bool Hardware;

			public Symbol(string name, int offset, bool hardware)
			{
				Name = name;
				Offset = offset;
				Hardware = hardware;
			}

			public override string BuildCommand()
			{
				string location = Offset == 0 ? Name : string.Format("*((char *)&{0} + {1})", Name, Offset);
				return "-break-insert -f" + (Hardware ? " -h " : " ") + GdbCommandRunner.Quote(location);
			}
		}

		public class Watch : BreakpointSpec
		{
			public readonly string Expression;

			public Watch(string expression)
			{
				Expression = expression;
			}

			public override string BuildCommand()
			{
				return "-break-watch " + GdbCommandRunner.Quote(Expression);
			}
		}

		public class Address : BreakpointSpec
		{
			public readonly ulong Value;
			public readonly bool Hardware;

			public Address(ulong address, bool hardware)
			{
				Value = address;
				Hardware = hardware;
			}

			public override string BuildCommand()
			{
				return string.Format("-break-insert{0} *0x{1:x}", Hardware ? " -h" : "", Value);
			}
		}
	}

	/// <summary>
	/// A gdb breakpoint or watchpoint, by its number.
	/// </summary>
	public class GdbBreakpoint
	{
		protected readonly GdbProcess process;
		public readonly int Number;
		object _Tag;
		protected MIValue.Tuple info;

		internal GdbBreakpoint(GdbProcess process, int number)
		{
			this.process = process;
			Number = number;
		}

		internal void Update(MIValue.Tuple info)
		{
			if (info != null)
				this.info = info;
		}

		public void SetTag(object tag) => _Tag = tag;
		public object GetTag() => _Tag;

		public void Delete()
		{
			process.RunCommand("-break-delete " + Number.ToString(CultureInfo.InvariantCulture));
		}

		public void SetEnabled(bool enabled)
		{
			process.RunCommand((enabled ? "-break-enable " : "-break-disable ") + Number.ToString(CultureInfo.InvariantCulture));
		}
	}

	/// <summary>
	/// A breakpoint on code, with its bound locations, condition and counts.
	/// </summary>
	public partial class GdbCodeBreakpoint : GdbBreakpoint
	{
		int _HitCountOffset;
		internal string Condition;

		internal GdbCodeBreakpoint(GdbProcess process, int number)
			: base(process, number)
		{
		}

		internal string Id => Number.ToString(CultureInfo.InvariantCulture);

		MIValue.Tuple ReadInfo()
		{
			if (process.TryRunCommand("-break-info " + Id, out MIRecord result))
			{
				MIValue.Tuple breakpoint = result.Results.GetList("BreakpointTable.body")?.Items.Find(b => b is MIValue.Tuple) as MIValue.Tuple;
				Update(breakpoint);
			}
			return info ?? new MIValue.Tuple();
		}

		/// <summary>
		/// gdb counts the hits itself; setting the count moves the base it is counted from.
		/// </summary>
		public int GetHitCount()
		{
			return ReadInfo().GetInt("times", 0) + _HitCountOffset;
		}

		public void SetHitCount(int value)
		{
			_HitCountOffset = value - ReadInfo().GetInt("times", 0);
		}

		/// <summary>
		/// onlyWhenChanged stops when the value of the expression differs from its value at the
		/// previous hit; the last value is kept in a convenience variable of the breakpoint.
		/// </summary>
		public void SetCondition(string condition, bool onlyWhenChanged)
		{
			Condition = condition;
			if (string.IsNullOrEmpty(condition))
			{
				process.RunCommand("-break-condition " + Id);
				return;
			}
			if (onlyWhenChanged)
			{
				string variable = "$_bp" + Id + "_last";
				if (!process.TryRunCommand("-data-evaluate-expression " + GdbCommandRunner.Quote(variable + " = (" + condition + ")"), out _))
					process.RunCommand("-data-evaluate-expression " + GdbCommandRunner.Quote(variable + " = 0"));
				condition = string.Format("({0} != ({1})) + ({0} = ({1})) * 0", variable, condition);
			}
			process.RunCommand("-break-condition " + Id + " " + condition);
		}

		/// <summary>
		/// The addresses the breakpoint is bound to: the breakpoint itself, or its locations when
		/// it has several.
		/// </summary>
		public BreakpointLocation[] GetLocations()
		{
			MIValue.Tuple current = ReadInfo();
			List<BreakpointLocation> locations = new List<BreakpointLocation>();
			MIValue.List list = current.GetList("locations");
			if (list != null)
			{
				foreach (MIValue.Tuple location in list.Items)
					locations.Add(new BreakpointLocation(process, location));
			}
			else if (current.GetULong("addr").HasValue)
			{
				locations.Add(new BreakpointLocation(process, current));
			}
			return locations.ToArray();
		}
	}

	public class BreakpointLocation
	{
		readonly GdbProcess _Process;
		readonly MIValue.Tuple _Info;
		bool _Enabled;

		internal BreakpointLocation(GdbProcess process, MIValue.Tuple info)
		{
			_Process = process;
			_Info = info;
			_Enabled = info.GetString("enabled") != "n";
		}

		public bool IsEnabled() => _Enabled;
		public ulong GetAddress() => _Info.GetULong("addr") ?? 0;

		public RawSourceLocation GetSourceLocation()
		{
			return new RawSourceLocation(new RawSourceFilePath(_Info.GetString("fullname") ?? _Info.GetString("file")), _Info.GetInt("line", 0));
		}

		public string GetDescription()
		{
			string function = _Info.GetString("func");
			string file = _Info.GetString("file");
			if (function != null && file != null)
				return string.Format("{0} at {1}:{2}", function, file, _Info.GetString("line"));
			return function ?? string.Format("0x{0:x}", GetAddress());
		}

		public void SetEnabled(bool enabled)
		{
			_Process.RunCommand((enabled ? "-break-enable " : "-break-disable ") + _Info.GetString("number"));
			_Enabled = enabled;
		}
	}
}
