/*
 * Wraps a string for display, shortening it to the maximum length, and offers a detail that
 * returns the full text. IsSameValue compares the text by content.
 */
using ZalmeZa.Debugging;
using System;

public class StringValue : IValueFormatter
{
	readonly string _Text;
	readonly TraceEventFlags _Flags;
	readonly Enum _Icon;
	readonly ILabeledItem2[] _AvailableDetails;

	public TraceEventFlags Flags => _Flags;
	public Enum Icon => _Icon;
	public ILabeledItem2[] AvailableDetails => _AvailableDetails;

	public StringValue(string text, TraceEventFlags flags = TraceEventFlags.None, Enum icon = null)
	{
		_Text = text;
		_AvailableDetails = new ILabeledItem2[] { new FullStringDetail(text) };
		_Flags = flags;
		_Icon = icon;
	}

	public string Format(PortableValueFormattingOptions options)
	{
		if (_Text == null)
			return null;
		// For example, "abcdef" with a maximum of 3 gives "abc...". A maximum of zero or less
		// means no limit, and null text yields null.
		if (options.MaximumStringLength > 0 && _Text.Length > options.MaximumStringLength)
			return _Text.Substring(0, options.MaximumStringLength) + "...";
		return _Text;
	}

	public override string ToString() => _Text;

	public bool IsSameValue(IValueFormatter other)
	{
		var otherString = other as StringValue;
		// String == compares contents, so two null texts count as the same value.
		return otherString != null && _Text == otherString._Text;
	}

	class FullStringDetail : DetailBase, IProvider<string>, ILabeledItem2, IEnableable
	{
		readonly string _Text;

		public FullStringDetail(string text)
		{
			_Text = text;
		}

		public string Title => "View Full String";

		public bool IsEnabled => true;

		public string Provide(IRequestContext context) => _Text;
	}
}
