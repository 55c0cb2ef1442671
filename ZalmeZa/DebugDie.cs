/*
 * Reads single debugging entries on demand from one unit of .debug_info and wraps them with
 * lookups by attribute name and type. DebugInfoReader opens its own stream on the section, parses
 * the unit header at the given offset and loads that unit's abbreviation table; ReadEntry then
 * decodes one entry into a DebugDie. Each DebugDie keeps its reader, so Walk, GetChildren and
 * ReadAt reuse the reader's stream, unit and abbreviations to run a visitor from that entry. Every
 * read repositions the shared DataStream, so its position is only meaningful right after a call.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

partial class CompilationUnit
{
	public class DebugDie
	{
		private readonly DebugInfoReader infoReader;
		public readonly bool HasChildren;
		public readonly long Offset;
		public readonly long NextOffset;
		/// <summary>
		/// Keyed by attribute name, so each name maps to at most one attribute.
		/// </summary>
		public readonly Dictionary<DwarfConstants.dwarf_attribute, DebugEntry.DebugAttribute> Attributes;
		public readonly DwarfConstants.dwarf_tag Tag;

		public DebugDie(DebugInfoReader infoReader, DwarfConstants.dwarf_tag tag, bool hasChildren, long offset, long nextOffset, Dictionary<DwarfConstants.dwarf_attribute, DebugEntry.DebugAttribute> attributes)
		{
			this.infoReader = infoReader;
			HasChildren = hasChildren;
			Offset = offset;
			NextOffset = nextOffset;
			Attributes = attributes;
			Tag = tag;
		}

		/// <summary>
		/// A null entry yields null, so ReadAt can pass a visitor result that found nothing.
		/// </summary>
		public static DebugDie FromEntry(DebugInfoReader infoReader, DebugEntry entry)
		{
			if (entry == null)
				return null;

			return new DebugDie(infoReader, entry.Tag, entry.HasChildren, entry.Offset, entry.NextOffset,
				DataExtensions.ToOverridingDictionary<DwarfConstants.dwarf_attribute, DebugEntry.DebugAttribute>(entry.Attributes, attr => attr.Name, null));
		}

		public override string ToString() => $"{Tag} @{Offset:x}";

		/// <summary>
		/// Returns false both when the name is absent and when the stored attribute is of another
		/// type, because the as-cast yields null in that case.
		/// </summary>
		public bool TryGetAttribute<T1>(DwarfConstants.dwarf_attribute name, out T1 value) where T1 : DebugEntry.DebugAttribute
		{
			value = DataExtensions.GetOrDefault(Attributes, name) as T1;
			return value != null;
		}

		/// <summary>
		/// Null when the attribute is missing or not numeric, such as a string or block; reference
		/// attributes come back as section offsets, value attributes as their raw number.
		/// </summary>
		public ulong? GetAddressOrNull(DwarfConstants.dwarf_attribute name)
		{
			return (DataExtensions.GetOrDefault(Attributes, name) as DebugEntry.DebugAttribute.AddressAttributeBase)?.GetAddress();
		}

		public string GetString(DwarfConstants.dwarf_attribute name, DwarfElfFile file)
		{
			return (DataExtensions.GetOrDefault(Attributes, name) as DebugEntry.DebugAttribute.StringAttributeBase)?.GetString(file);
		}

		public byte[] GetBlock(DwarfConstants.dwarf_attribute name)
		{
			return (DataExtensions.GetOrDefault(Attributes, name) as DebugEntry.DebugAttribute.BlockAttribute)?.Data;
		}

		public DebugEntry.DebugAttribute GetAttribute(DwarfConstants.dwarf_attribute name)
		{
			return DataExtensions.GetOrDefault(Attributes, name);
		}

		public void Walk(IDieVisitor visitor)
		{
			// The walk starts at NextOffset, just past this entry's attributes, which is where its
			// first child begins when HasChildren is set; since a start offset is given,
			// WalkEntries returns at the zero entry that closes that level.
			infoReader.Unit.WalkEntries(infoReader.DataStream, infoReader.Abbreviations, visitor, NextOffset);
		}

		public DebugDie[] GetChildren(bool recursive)
		{
			var collector = new SymbolTable.DeclarationCollector(recursive);
			Walk(collector);
			return DataExtensions.ArraySelect<DebugEntry, DebugDie>(collector.Declarations, entry => FromEntry(infoReader, entry));
		}

		public DebugDie ReadAt(ulong address)
		{
			var finder = new SymbolTable.InlinedSiteFinder(address, infoReader.Unit.Version);
			Walk(finder);
			return FromEntry(infoReader, finder.Found);
		}
	}

	public class DebugInfoReader
	{
		public readonly DwarfElfFile ElfFile;
		public readonly ElfReader.SectionStream DataStream;
		public readonly CompilationUnit Unit;
		public readonly AbbrevTable Abbreviations;
		/// <summary>
		/// Scratch buffer reused for every fixed-size value; 8 bytes covers the widest scalar and
		/// offset.
		/// </summary>
		private readonly byte[] buf = new byte[8];

		public DebugInfoReader(DwarfElfFile elfFile, long unitOffset)
		{
			ElfFile = elfFile;
			DataStream = elfFile.DebugInfo.OpenStream(true);
			// ReadUnit parses from the current position, so the stream must sit on the unit header
			// first; ReadUnit leaves it at the start of the next unit.
			DataStream.Position = unitOffset;
			Unit = CompilationUnit.ReadUnit(DataStream, elfFile.IsBigEndian);
			Abbreviations = elfFile.GetAbbrevTable(Unit.AbbrevOffset);
		}

		public DebugDie ReadEntry(int offset, bool throwAtEnd = true)
		{
			// The offset is relative to the unit start: 0x2b in a unit at 0x1000 is read from
			// 0x102b.
			long position = (long)Unit.UnitOffset + offset;
			DebugDie die = ReadEntry(ref position);
			if (die == null && throwAtEnd)
				throw new Exception("Reached end of entry stream");
			return die;
		}

		internal DebugDie ReadEntry(ref long offset)
		{
			long start = offset;
			DataStream.Position = start;
			// Abbreviation code 0 is a null entry that ends a sibling list; it is reported as null
			// rather than as an entry.
			uint abbrevIndex = DataStream.ReadUnsignedLeb();
			if (abbrevIndex == 0)
				return null;

			var entry = Abbreviations.GetItem(abbrevIndex);
			var attributes = new Dictionary<DwarfConstants.dwarf_attribute, DebugEntry.DebugAttribute>();
			foreach (var ab in entry.Attributes)
			{
				var form = ab.FormPair;
				// For DW_FORM_indirect the real form is stored as a ULEB just before the value.
				if (form == DwarfConstants.dwarf_form.DW_FORM_indirect)
					form = (DwarfConstants.dwarf_form)(byte) DataStream.ReadUnsignedLeb();

				var attrib = Unit.ReadAttribute(DataStream, ab, form, buf, false);
				// A repeated attribute name replaces the earlier value.
				attributes[attrib.Name] = attrib;
			}

			// The caller's offset moves past the last attribute, so it can be used to read the
			// next entry.
			offset = DataStream.Position;
			return new DebugDie(this, entry.Tag, entry.HasChildren, start, offset, attributes);
		}
	}
}
