/*
 * Wraps a fixed text that Format returns unchanged, whatever the options. The available details
 * are whatever the caller supplies and may be null.
 */
using ZalmeZa.Debugging;
using System;

public class TextValue : IValueFormatter
{
	readonly string _Text;
	readonly TraceEventFlags _Flags;
	readonly Enum _Icon;
	readonly ILabeledItem2[] _AvailableDetails;

	public TraceEventFlags Flags => _Flags;
	public Enum Icon => _Icon;
	public ILabeledItem2[] AvailableDetails => _AvailableDetails;

	public TextValue(string text, TraceEventFlags flags = TraceEventFlags.None, Enum icon = null, ILabeledItem2[] availableDetails = null)
	{
		_Text = text;
		_Flags = flags;
		_Icon = icon;
		_AvailableDetails = availableDetails;
	}

	public string Format(PortableValueFormattingOptions options) => _Text;

	public override string ToString() => _Text;

	public bool IsSameValue(IValueFormatter other)
	{
		var otherText = other as TextValue;
		// Only another TextValue can match, and the comparison is by string content.
		return otherText != null && otherText._Text == _Text;
	}
}
