using System.Collections.Generic;

/// <summary>
/// Where the sections of an ELF file are loaded: a section that a filter names is loaded at the
/// filter's address, the others where the file links them. hiz1 gives the load address of every
/// section, by section index; t2z1 that of one section. trm2 patches data read from a section with
/// the absolute relocations of its relocation section, resolved against those addresses.
/// </summary>
public class RelocationApplier
{
	readonly ElfReader _Reader;
	readonly ElfSectionFilter[] _Filters;
	readonly bool _LoadAll;
	ulong[] _Addresses;
	readonly Dictionary<int, Fixup[]> _Fixups = new Dictionary<int, Fixup[]>();

	struct Fixup
	{
		public ulong Offset;
		public int Width;
		public ulong Value;
		public bool HasAddend;
	}

	public RelocationApplier(ElfReader reader, ElfSectionFilter[] filters, bool loadAll)
	{
		_Reader = reader;
		_Filters = filters;
		_LoadAll = loadAll;
	}

	public ulong[] hiz1()
	{
		if (_Addresses == null)
		{
			var sections = _Reader.Sections;
			var addresses = new ulong[sections.Count];
			for (int i = 0; i < addresses.Length; i++)
			{
				addresses[i] = sections[i].Address;
				foreach (var filter in _Filters ?? new ElfSectionFilter[0])
					if (filter.Name == sections[i].SectionName)
					{
						addresses[i] = filter.Address;
						break;
					}
			}
			_Addresses = addresses;
		}
		return _Addresses;
	}

	public ulong? t2z1(int index)
	{
		var addresses = hiz1();
		if (index < 0 || index >= addresses.Length)
			return null;
		return addresses[index];
	}

	/// <summary>
	/// Patches data, which holds the bytes of the patched section from offset on, with the entries
	/// of relocationSection (the section's TargetSection; null leaves data as it is). A value that
	/// lies only partly inside data is left out. Without an addend in the entry (a Rel section) the
	/// value already in data is the addend.
	/// </summary>
	public void trm2(byte[] data, ElfReader.ElfSection relocationSection, long offset)
	{
		if (data == null || relocationSection == null)
			return;
		Fixup[] fixups;
		lock (_Fixups)
		{
			if (!_Fixups.TryGetValue(relocationSection.Index, out fixups))
				_Fixups[relocationSection.Index] = fixups = ResolveFixups(relocationSection);
		}
		bool bigEndian = _Reader.IsBigEndian;
		foreach (var fixup in fixups)
		{
			long position = (long)fixup.Offset - offset;
			if (position < 0 || position + fixup.Width > data.Length)
				continue;
			ulong value = fixup.Value;
			if (!fixup.HasAddend)
				value += ReadValue(data, (int)position, fixup.Width, bigEndian);
			for (int i = 0; i < fixup.Width; i++)
			{
				int shift = 8 * (bigEndian ? fixup.Width - 1 - i : i);
				data[position + i] = (byte)(value >> shift);
			}
		}
	}

	static ulong ReadValue(byte[] data, int position, int width, bool bigEndian)
	{
		ulong value = 0;
		for (int i = 0; i < width; i++)
			value |= (ulong)data[position + i] << (8 * (bigEndian ? width - 1 - i : i));
		return value;
	}

	Fixup[] ResolveFixups(ElfReader.ElfSection relocationSection)
	{
		var result = new List<Fixup>();
		var addresses = hiz1();
		var sections = _Reader.Sections;
		// The relocation section's link field names its symbol table.
		var symbolTable = sections[(int)relocationSection.Header.Priority];
		int symbolSize = _Reader.Header.IsValid ? 24 : 16;
		uint machine = _Reader.Header.Flags;
		foreach (var entry in _Reader.CreateRelocationTable(relocationSection).ReadAll())
		{
			int width = GetAbsoluteWidth(machine, entry.Kind);
			if (width == 0)
				continue;
			ulong value = 0;
			if (entry.ModuleIndex != 0)
			{
				var symbol = _Reader.ReadSymbolEntries((int)symbolTable.FileOffset + entry.ModuleIndex * symbolSize, 1)[0];
				value = symbol.Base;
				// A symbol defined in a section counts from where that section is loaded; an
				// undefined or absolute one (index 0 or from 0xff00 on) keeps its value.
				if (symbol.Length != 0 && symbol.Length < 0xff00 && symbol.Length < addresses.Length)
					value += addresses[symbol.Length];
			}
			if (entry.Displacement.HasValue)
				value += entry.Displacement.Value;
			result.Add(new Fixup { Offset = entry.Address, Width = width, Value = value, HasAddend = entry.Displacement.HasValue });
		}
		return result.ToArray();
	}

	/// <summary>
	/// The size of the absolute (symbol plus addend) relocations that debug sections use, by
	/// machine: R_386_32, R_ARM_ABS32, R_X86_64_64/32/32S, R_AARCH64_ABS64/ABS32 and R_RISCV_32/64.
	/// Other types give 0 and are not applied.
	/// </summary>
	static int GetAbsoluteWidth(uint machine, int type)
	{
		switch (machine)
		{
			case 3:
				return type == 1 ? 4 : 0;
			case 40:
				return type == 2 ? 4 : 0;
			case 62:
				return type == 1 ? 8 : (type == 10 || type == 11) ? 4 : 0;
			case 183:
				return type == 257 ? 8 : type == 258 ? 4 : 0;
			case 243:
				return type == 1 ? 4 : type == 2 ? 8 : 0;
			default:
				return 0;
		}
	}
}
