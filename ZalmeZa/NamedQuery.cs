/// <summary>
/// Pairs a label with a separator, and formats a symbol path by joining it with that separator
/// under the given flags.
/// </summary>
public class NamedQuery : ILabelFormatter
{
	readonly string _separator;
	readonly string _label;

	public NamedQuery(string label, string separator)
	{
		_separator = separator;
		_label = label;
	}

	public string Label => _label;

	public string FormatName(SymbolPath path, ExpansionFlags flags)
	{
		return path.Join(_separator, flags);
	}
}
