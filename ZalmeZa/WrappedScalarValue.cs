/*
 * Adapts a ScalarValue for display by appending an optional suffix after its formatted value.
 * GetScalarValue hands back the wrapped value together with that suffix.
 */
using ZalmeZa.Debugging;
using System;

public class WrappedScalarValue : IValueFormatter, IScalarValue
{
	readonly ScalarValue _Value;
	readonly TraceEventFlags _Flags;
	readonly Enum _Icon;
	readonly ILabeledItem2[] _AvailableDetails;

	public TraceEventFlags Flags => _Flags;
	public Enum Icon => _Icon;
	public ILabeledItem2[] AvailableDetails => _AvailableDetails;

	public string Suffix { get; set; }

	public WrappedScalarValue(ScalarValue value, TraceEventFlags flags = TraceEventFlags.None, Enum icon = null, ILabeledItem2[] availableDetails = null)
	{
		_Value = value;
		_Flags = flags;
		_Icon = icon;
		_AvailableDetails = availableDetails;
	}

	/// <summary>
	/// A null Suffix appends nothing, because string concatenation treats null as empty.
	/// </summary>
	public string Format(PortableValueFormattingOptions options) => _Value.FormatValue(options) + Suffix;

	/// <summary>
	/// ToString leaves out the suffix, unlike Format.
	/// </summary>
	public override string ToString() => _Value.ToString();

	public bool IsSameValue(IValueFormatter other)
	{
		var otherValue = other as WrappedScalarValue;
		// Suffix is not compared, so two wrappers that differ only by suffix count as the same
		// value.
		return otherValue != null && _Value.Equals(otherValue._Value);
	}

	public ScalarValue GetScalarValue(out string suffix)
	{
		suffix = Suffix;
		return _Value;
	}
}
