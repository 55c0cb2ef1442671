using System;
using System.Collections.Generic;

/// <summary>
/// One abbreviation table of .debug_abbrev: for each abbreviation code, the tag of the entries
/// that use it, whether they have children, and the attributes with their forms.
/// </summary>
public class AbbrevTable
{
	readonly Dictionary<uint, Entry> _Entries = new Dictionary<uint, Entry>();

	public struct FlatAttribute
	{
		public DwarfConstants.dwarf_attribute Type;
		public DwarfConstants.dwarf_form FormPair;
		/// <summary>
		/// The value of a DW_FORM_implicit_const attribute, which is kept in the table itself.
		/// </summary>
		public long implicitLong;

		public override string ToString() => Type + " " + FormPair;
	}

	public class Entry
	{
		public uint Code;
		public DwarfConstants.dwarf_tag Tag;
		public bool HasChildren;
		public FlatAttribute[] Attributes;

		public override string ToString() => Code + ": " + Tag;
	}

	/// <summary>
	/// Reads the table that starts at offset; it ends with a zero abbreviation code.
	/// </summary>
	public static AbbrevTable Read(ElfReader.SectionStream stream, ulong offset)
	{
		var table = new AbbrevTable();
		stream.Position = (long)offset;
		var attributes = new List<FlatAttribute>();
		while (stream.Position < stream.Length)
		{
			uint code = stream.ReadUnsignedLeb();
			if (code == 0)
				break;
			var entry = new Entry { Code = code, Tag = (DwarfConstants.dwarf_tag)stream.ReadUnsignedLeb(), HasChildren = stream.ReadByte() != 0 };
			attributes.Clear();
			for (;;)
			{
				uint name = stream.ReadUnsignedLeb();
				uint form = stream.ReadUnsignedLeb();
				if (name == 0 && form == 0)
					break;
				var attribute = new FlatAttribute { Type = (DwarfConstants.dwarf_attribute)name, FormPair = (DwarfConstants.dwarf_form)form };
				if (attribute.FormPair == DwarfConstants.dwarf_form.DW_FORM_implicit_const)
					attribute.implicitLong = stream.ReadSignedLeb();
				attributes.Add(attribute);
			}
			entry.Attributes = attributes.ToArray();
			table._Entries[code] = entry;
		}
		return table;
	}

	public Entry GetItem(uint code)
	{
		Entry entry;
		if (!_Entries.TryGetValue(code, out entry))
			throw new Exception("Unknown DWARF abbreviation code " + code);
		return entry;
	}
}
