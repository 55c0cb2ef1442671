/*
 * Stores named groups of name/value expression entries and converts them to and from a binary
 * layout. The layout is the group count, then for each group its name, its entry count and each
 * entry's name and value, with every string length-prefixed. Read mirrors Write field by field, so
 * the two must change together. TriggerFilterSet merges two optional value ranges, preferring the
 * second.
 */
using System.Collections.Generic;

public class ExpressionGroupCollection
{
	public readonly List<ExpressionGroup> Groups;

	public ExpressionGroupCollection(List<ExpressionGroup> groups = null)
	{
		// A null argument is replaced by an empty list, so Groups is never null after
		// construction.
		Groups = groups ?? new List<ExpressionGroup>();
	}

	public void Write(PrimitiveWriter bw)
	{
		// The order of writes here must match the order of reads in Read exactly.
		bw.WriteInt32(Groups?.Count ?? 0);
		foreach (var group in Groups ?? new List<ExpressionGroup>())
		{
			bw.WriteLengthPrefixedString(group.Name);
			bw.WriteInt32(group.Entries.Count);
			foreach (var entry in group.Entries)
			{
				bw.WriteLengthPrefixedString(entry.Name);
				// Entry Options are not written, so entries restored by Read always have null
				// Options.
				bw.WriteLengthPrefixedString(entry.Value);
			}
		}
	}

	public static ExpressionGroupCollection Read(ref ByteReader br)
	{
		int numGroups = br.ReadInt32();
		// The stored count becomes the list capacity; a negative count makes the List constructor
		// throw ArgumentOutOfRangeException.
		var groups = new List<ExpressionGroup>(numGroups);

		for (int i = 0; i < numGroups; i++)
		{
			var group = new ExpressionGroup(br.ReadLengthPrefixedString(null));
			var numEntries = br.ReadInt32();
			for (int j = 0; j < numEntries; j++)
			{
				string name = br.ReadLengthPrefixedString(null);
				string value = br.ReadLengthPrefixedString(null);
				group.AddEntry(name, value);
			}
			groups.Add(group);
		}

		return new ExpressionGroupCollection(groups);
	}

	public class ExpressionGroup
	{
		public readonly string Name;
		public readonly List<ExpressionEntry> Entries = new List<ExpressionEntry>();
		public override string ToString()
		{
			return Name;
		}

		public ExpressionGroup(string name)
		{
			Name = name;
		}
		public void AddEntry(string name, string value, ILabelSource options = null)
		{
			Entries.Add(new ExpressionEntry(name, value, options));
		}

		public int EntryCount => Entries.Count;

		public struct ExpressionEntry
		{
			public readonly string Name;
			public readonly string Value;
			public readonly ILabelSource Options;
			public ExpressionEntry(string name, string value, ILabelSource options = null)
			{
				Name = name;
				Value = value;
				Options = options;
			}
			public override string ToString()
			{
				return Name + " = " + Value;
			}
		}
	}
}

public class TriggerFilterSet
{
	public readonly ValueRange Options;

	public TriggerFilterSet(ValueRange options)
	{
		Options = options;
	}

	public static TriggerFilterSet Merge(TriggerFilterSet first, TriggerFilterSet second)
	{
		// The second set's options win whenever present. For example, if first has a range and
		// second is null, the result keeps first's range; if both are null, Options is null.
		ValueRange options = second?.Options ?? first?.Options;
		return new TriggerFilterSet(options);
	}

	public class ValueRange
	{
		public readonly int? Start;
		public readonly ulong? End;
		public readonly ulong? Step;
		public ValueRange(int? start, ulong? end = null, ulong? step = null)
		{
			Start = start;
			End = end;
			Step = step;
		}
	}
}
