using System.Collections.Generic;
using ZalmeZa.ELFParser;

/// <summary>
/// The type descriptors of the units read so far, by the offset of their debug info entry. A
/// unit's own table is merged into the module's shared one when the unit is done.
/// </summary>
public class TypeTable
{
	readonly Dictionary<long, TypeDescriptor> _Types = new Dictionary<long, TypeDescriptor>();
	readonly List<SymbolTable.SymbolEntry[]> _Entries = new List<SymbolTable.SymbolEntry[]>();

	public TypeDescriptor Add(long offset, TypeDescriptor type)
	{
		_Types[offset] = type;
		return type;
	}

	public IEnumerable<TypeDescriptor> AllTypes => _Types.Values;

	public TypeDescriptor TryGet(TypeReference reference)
	{
		TypeDescriptor type;
		if (reference.IsValid)
			_Types.TryGetValue((long)reference.Offset, out type);
		else
			type = null;
		return type;
	}

	/// <summary>
	/// A type that the shared table already holds is kept there.
	/// </summary>
	public void MergeInto(TypeTable target)
	{
		foreach (var pair in _Types)
			if (!target._Types.ContainsKey(pair.Key))
				target._Types.Add(pair.Key, pair.Value);
	}

	/// <summary>
	/// Keeps the unit's symbol entries, whose Type references index this table.
	/// </summary>
	public void AssignEntries(SymbolTable.SymbolEntry[] entries)
	{
		_Entries.Add(entries);
	}
}
