using System.Collections.Generic;
using static DwarfConstants;

namespace ZalmeZa.ELFParser
{
	/// <summary>
	/// A type read from the debug info entries of a unit. It is also the node that the entry
	/// walk hands back, so that member, bound and enumerator entries reach their parent type.
	/// </summary>
	public abstract class TypeDescriptor : CompilationUnit.IDieNode
	{
		public string Name;

		/// <summary>
		/// Moves the type's file indexes to the shared file list.
		/// </summary>
		public virtual void RemapFiles(int[] map)
		{
		}

		public override string ToString() => Name;

		public class TypeNameRecord : TypeDescriptor
		{
			public enum RecordKind
			{
				Typedef,
				Const,
				Volatile,
			}

			public TypeReference BaseType;
			public RecordKind Kind;
		}

		public class PointerTypeDescriptor : TypeDescriptor
		{
			public TypeReference BaseType;
			public int PointerSize;
		}

		public class BaseTypeDescriptor : TypeDescriptor
		{
			public int? ByteSize;
			public dwarf_tag Tag;
			public dwarf_encoding Encoding;
		}

		public class FunctionTypeDescriptor : TypeDescriptor
		{
		}

		public class StructTypeDescriptor : TypeDescriptor
		{
			public struct MemberRecord
			{
				public string Name;
				public TypeReference Type;
				public int Offset;
				public SourceFile File;
				public int Line;
				public sbyte BitOffset;
				public sbyte BitSize;
				public bool IsDataBitOffset;
				public bool IsInheritance;

				public override string ToString() => Name;
			}

			public int? ByteSize;
			public SourceFile DeclFile;
			public int DeclLine;
			public readonly List<MemberRecord> Members = new List<MemberRecord>();

			public void AddMember(MemberRecord member) => Members.Add(member);

			public override void RemapFiles(int[] map)
			{
				DeclFile.Remap(map);
				for (int i = 0; i < Members.Count; i++)
				{
					var member = Members[i];
					member.File.Remap(map);
					Members[i] = member;
				}
			}
		}

		public class ArrayTypeDescriptor : TypeDescriptor
		{
			public struct ArrayBounds
			{
				public TypeReference IndexType;
				public int LowerBound;
				public int UpperBound;
			}

			public TypeReference BaseType;
			public readonly List<ArrayBounds> Dimensions = new List<ArrayBounds>();

			public void AddDimension(ArrayBounds bounds) => Dimensions.Add(bounds);
		}

		public class EnumTypeDescriptor : TypeDescriptor
		{
			public struct EnumValueRecord
			{
				public string Name;
				public ulong Value;
			}

			public int? ByteSize;
			public SourceFile DeclFile;
			public int DeclLine;
			public TypeReference BaseType;
			public readonly List<EnumValueRecord> Values = new List<EnumValueRecord>();

			public override void RemapFiles(int[] map) => DeclFile.Remap(map);
		}
	}
}
