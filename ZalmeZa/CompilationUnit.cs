
partial class CompilationUnit
{
	public partial class DebugEntry
	{
		public readonly DwarfConstants.dwarf_tag Tag;
		public readonly DebugAttribute[] Attributes;
		public readonly bool HasChildren;
		/// <summary>
		/// Offset is the section offset of the entry's abbreviation code; WalkEntries sets
		/// NextOffset to the stream position just after the last attribute, where the entry's first
		/// child or next sibling begins.
		/// </summary>
		public readonly long Offset;
		public readonly long NextOffset;

		public DebugEntry(DwarfConstants.dwarf_tag tag, DebugAttribute[] attributes, bool hasChildren, long offset, long nextOffset)
		{
			Tag = tag;
			Attributes = attributes;
			HasChildren = hasChildren;
			Offset = offset;
			NextOffset = nextOffset;
		}

		public abstract partial class DebugAttribute
		{
			public readonly DwarfConstants.dwarf_attribute Name;

			protected DebugAttribute(DwarfConstants.dwarf_attribute name)
			{
				Name = name;
			}

			/// <summary>
			/// Shared base of value and reference attributes, so callers such as
			/// DebugDie.GetAddressOrNull can get a ulong from any numeric attribute whatever its
			/// stored width or signedness.
			/// </summary>
			public abstract class AddressAttributeBase : DebugAttribute
			{
				public readonly AttributeForm Form;

				public abstract ulong GetAddress();

				public AddressAttributeBase(DwarfConstants.dwarf_attribute name, AttributeForm form) : base(name)
				{
					Form = form;
				}
			}

			public abstract class StringAttributeBase : DebugAttribute
			{
				public abstract string GetString(DwarfElfFile file);
				public StringAttributeBase(DwarfConstants.dwarf_attribute name) : base(name)
				{
				}
			}

			public partial class ValueAttribute<T1> : AddressAttributeBase
			{
				/// <summary>
				/// A signed value keeps its bits, so -1 becomes 0xFFFFFFFFFFFFFFFF.
				/// </summary>
				public static ulong ConvertToUInt64(T1 value)
				{
					// Boxing lets the pattern match pick a widening per runtime type: signed types
					// pass through long so the sign extends, while unsigned types fall to
					// Convert.ToUInt64 and are zero-extended, e.g. a byte 0xFF gives 255.
					switch ((object)value)
					{
						case long l: return unchecked((ulong)l);
						case int i: return unchecked((ulong)(long)i);
						case short s: return unchecked((ulong)(long)s);
						case sbyte b: return unchecked((ulong)(long)b);
						default: return System.Convert.ToUInt64(value);
					}
				}

				public readonly T1 Value;
				public ValueAttribute(DwarfConstants.dwarf_attribute name, T1 value, AttributeForm form) : base(name, form)
				{
					Value = value;
				}

				public override string ToString() => $"{Name} = {Value}";

				public override ulong GetAddress() => ConvertToUInt64(Value);
			}

			/// <summary>
			/// ReadScalarValue creates this only for unsigned 4- or 8-byte DW_AT_ranges values;
			/// AddressSize receives the width of the stored value (4 or 8) and StreamOffset the
			/// stream position where the value's bytes start.
			/// </summary>
			public class RangeListAttribute<T1> : ValueAttribute<T1>, IRangeAttribute
			{
				private readonly int _addressSize;
				private readonly int _streamOffset;

				public int AddressSize => _addressSize;

				public int StreamOffset => _streamOffset;

				public RangeListAttribute(DwarfConstants.dwarf_attribute name, T1 value, AttributeForm form, int addressSize, int streamOffset) : base(name, value, form)
				{
					_addressSize = addressSize;
					_streamOffset = streamOffset;
				}
			}

			public class ReferenceAttribute<T1> : AddressAttributeBase
			{
				public readonly T1 Value;
				/// <summary>
				/// ReadScalarValue passes the unit's UnitOffset here, which turns the unit-relative
				/// value into an offset within the section.
				/// </summary>
				public ulong UnitBase;

				public ReferenceAttribute(DwarfConstants.dwarf_attribute name, T1 value, AttributeForm form, ulong unitBase) : base(name, form)
				{
					Value = value;
					UnitBase = unitBase;
				}

				public override string ToString() => $"{Name} = {Value}";

				/// <summary>
				/// Example: a DW_FORM_ref4 value 0x2a in a unit starting at 0x1000 gives 0x2a +
				/// 0x1000 = 0x102a.
				/// </summary>
				public override ulong GetAddress() => ValueAttribute<T1>.ConvertToUInt64(Value) + UnitBase;
			}

			public class StringOffsetAttribute : StringAttributeBase
			{
				private readonly ulong address;
				private readonly bool isLine;

				public StringOffsetAttribute(DwarfConstants.dwarf_attribute name, ulong address, bool isLine) : base(name)
				{
					this.address = address;
					this.isLine = isLine;
				}

				public override string ToString() => $"{Name} = (string at 0x{address:x})";

				/// <summary>
				/// Each call opens a new stream on .debug_line_str when isLine is set
				/// (DW_FORM_line_strp), otherwise on .debug_str, seeks to the stored offset and
				/// reads up to the terminating zero; nothing is cached, so repeated calls reread
				/// the section.
				/// </summary>
				public override string GetString(DwarfElfFile file)
				{
					var stream = (isLine ? file.DebugLineStr : file.DebugStr).OpenStream(true);
					stream.Seek((long)address, System.IO.SeekOrigin.Begin);
					return stream.ReadCString();
				}
			}

			public class BlockAttribute : DebugAttribute
			{
				public readonly byte[] Data;
				/// <summary>
				/// DataOffset is the position before the length prefix, so for fixed prefixes the
				/// payload starts PrefixSize bytes later; a PrefixSize of 0 means a ULEB prefix
				/// whose length varies.
				/// </summary>
				public readonly long DataOffset;
				public int PrefixSize;
				public bool IsExpression;

				private BlockAttribute(DwarfConstants.dwarf_attribute name, byte[] data, long dataOffset, int prefixSize, bool isExpression) : base(name)
				{
					Data = data;
					DataOffset = dataOffset;
					PrefixSize = prefixSize;
					IsExpression = isExpression;
				}

				public override string ToString() => $"{Name} = (block of {Data.Length} bytes)";

				/// <summary>
				/// With skipPayload the stream is still moved past the prefix and payload and null
				/// is returned, which keeps the caller aligned on the next attribute; isExpression
				/// is passed as true only for DW_FORM_exprloc.
				/// </summary>
				internal static DebugAttribute Read(DwarfConstants.dwarf_attribute attr, ElfReader.SectionStream reader, int prefixSize, byte[] buf, bool skipPayload, bool isExpression = false)
				{
					long position = reader.Position;
					var payloadSize = CompilationUnit.ReadChunkPrefix(reader, prefixSize, buf);
					byte[] data = CompilationUnit.ReadChunk(reader, payloadSize, skipPayload);
					return (data == null) ? null : new BlockAttribute(attr, data, position, prefixSize, isExpression);
				}
			}

			public class StringAttribute : StringAttributeBase
			{
				public readonly string Value; // for DW_FORM_string only

				public StringAttribute(DwarfConstants.dwarf_attribute name, string value) : base(name)
				{
					Value = value;
				}

				public override string ToString() => $"{Name} = {Value}";

				public override string GetString(DwarfElfFile file) => Value;
			}

			public class FlagAttribute : DebugAttribute
			{
				/// <summary>
				/// True for DW_FORM_flag when its byte is nonzero, and always true for
				/// DW_FORM_flag_present.
				/// </summary>
				public readonly bool Value;

				public FlagAttribute(DwarfConstants.dwarf_attribute name, bool value) : base(name)
				{
					Value = value;
				}

				public override string ToString() => $"{Name} = {Value}";
			}

			/// <see cref="https://docs.oracle.com/cd/E23824_01/html/819-0690/chapter6-34.html"/>
			public enum AttributeForm
			{
				/// <summary>
				/// Records how a value was encoded: Reference values are unit-relative and come
				/// back as ReferenceAttribute, the others stay ValueAttribute, and ImplicitConst
				/// values come from the abbreviation rather than from .debug_info.
				/// </summary>
				Default = 0,
				Reference = 1,
				RefAddr = 2,
				SecOffset = 3,
				RefSig8 = 4,
				ImplicitConst = 5,
			}
		}
	}

	public interface IRangeAttribute
	{
		/// <summary>
		/// Implemented by RangeListAttribute; gives the width of the stored value and where it sits
		/// in the stream.
		/// </summary>
		int AddressSize { get; }

		int StreamOffset { get; }
	}
}
