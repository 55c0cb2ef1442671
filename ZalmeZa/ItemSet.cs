/// <summary>
/// Wraps an array of ELF section filters, stored exactly as passed in.
/// </summary>
public class ItemSet
{
	public readonly ElfSectionFilter[] Items;
	public ItemSet(ElfSectionFilter[] items)
	{
		Items = items;
	}
}
