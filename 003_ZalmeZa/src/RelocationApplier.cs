/// <summary>
/// Where the sections of an ELF file are loaded: a section that a filter names is loaded at the
/// filter's address, the others where the file links them. hiz1 gives the load address of every
/// section, by section index; t2z1 that of one section.
/// </summary>
public class RelocationApplier
{
	readonly ElfReader _Reader;
	readonly ElfSectionFilter[] _Filters;
	readonly bool _LoadAll;
	ulong[] _Addresses;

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
}
