/*
 * Describes a named symbol with its source ranges and shifts those ranges through a set of
 * mappings.
 */
using ZalmeZa.Editor.Coordinates;

public class SymbolItem
{
	public SymbolItem(object icon, string name, SourceRange[] ranges)
	{
		Icon = icon;
		Name = name;
		Ranges = ranges;
	}

	public object Icon { get; }
	public string Name { get; }
	public SourceRange[] Ranges { get; }
	public SourceRange[] HighlightRanges { get; set; }
	public System.Action OnActivate { get; set; }

	public void ApplyTransforms(ICloneable transforms)
	{
		RangeMapping[] mappings = transforms?.Segments;
		if (mappings != null && mappings.Length > 0)
		{
			if (Ranges != null && Ranges.Length > 0)
			{
				for (int i = 0; i < Ranges.Length; i++)
				{
					foreach (RangeMapping mapping in mappings)
					{
						// Each range is updated in place in the Ranges array, with the mappings
						// applied one after another in array order.
						mapping.TransformRange(ref Ranges[i]);
					}
				}
			}
		}
	}
}
