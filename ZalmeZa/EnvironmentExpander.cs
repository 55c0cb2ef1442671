/*
 * Keeps a table of names and values, matching names by the comparer given at construction. Set can
 * expand a value against entries stored earlier before storing it, so the order of Set calls
 * affects the results.
 */
using System.Collections.Generic;
using MeldeTia.Tools;

public class EnvironmentExpander
{
	readonly Dictionary<string, string> _entries;

	public IEnumerable<KeyValuePair<string, string>> Entries => _entries;

	public EnvironmentExpander(IEqualityComparer<string> comparer)
	{
		_entries = new Dictionary<string, string>(comparer);
	}

	public void Set(string name, string value, EnvironmentSyntax.ExpansionMode? formatHint)
	{
		if (formatHint != null)
			value = EnvironmentSyntax.Expand(value, formatHint.Value, p => Get(p));
		_entries[name] = value;
	}

	public string Get(string name)
	{
		return _entries.GetOrDefault(name);
	}
}
