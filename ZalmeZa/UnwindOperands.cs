using System;
using System.Collections.Generic;

/// <summary>
/// The operand kinds of the unwind instructions (UnwindTable.Instruction) and their readers.
/// </summary>
public static class UnwindOperands
{
	public abstract class OperandReader<T>
	{
		public abstract T Read(DwarfReader reader);

		public virtual string Format(DwarfReader reader)
		{
			return Read(reader).ToString();
		}
	}

	/// <summary>
	/// An unsigned LEB128 value: a register number or an unscaled offset.
	/// </summary>
	public struct RegisterOperand
	{
		public int Value;

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	/// <summary>
	/// A signed LEB128 value.
	/// </summary>
	public struct OffsetOperand
	{
		public int Value;

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	/// <summary>
	/// A target address of the reader's pointer size.
	/// </summary>
	public struct AddressOperand
	{
		public ulong Address;

		public override string ToString()
		{
			return "0x" + Address.ToString("x");
		}
	}

	/// <summary>
	/// An unsigned value as wide as T (byte, ushort or uint).
	/// </summary>
	public struct PointerOperand<T>
	{
		public ulong Value;

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	/// <summary>
	/// A DWARF expression block: its unsigned LEB128 length, then the bytes.
	/// </summary>
	public struct ExpressionOperand
	{
		public byte[] Bytes;

		public override string ToString()
		{
			return "[" + BitConverter.ToString(Bytes) + "]";
		}
	}

	class DelegateReader<T> : OperandReader<T>
	{
		readonly Func<DwarfReader, T> _Read;

		public DelegateReader(Func<DwarfReader, T> read)
		{
			_Read = read;
		}

		public override T Read(DwarfReader reader)
		{
			return _Read(reader);
		}
	}

	static readonly Dictionary<Type, object> _Readers = new Dictionary<Type, object>
	{
		{ typeof(RegisterOperand), new DelegateReader<RegisterOperand>(r => new RegisterOperand { Value = (int)r.ReadUnsignedLeb128() }) },
		{ typeof(OffsetOperand), new DelegateReader<OffsetOperand>(r => new OffsetOperand { Value = (int)r.ReadSignedLeb128() }) },
		{ typeof(AddressOperand), new DelegateReader<AddressOperand>(r => new AddressOperand { Address = r.ReadPointer() }) },
		{ typeof(PointerOperand<byte>), new DelegateReader<PointerOperand<byte>>(r => new PointerOperand<byte> { Value = r.ReadOpcode() }) },
		{ typeof(PointerOperand<ushort>), new DelegateReader<PointerOperand<ushort>>(r => new PointerOperand<ushort> { Value = r.ReadUshort() }) },
		{ typeof(PointerOperand<uint>), new DelegateReader<PointerOperand<uint>>(r => new PointerOperand<uint> { Value = r.ReadUint() }) },
		{ typeof(ExpressionOperand), new DelegateReader<ExpressionOperand>(r => new ExpressionOperand { Bytes = r.ReadExactBytes((int)r.ReadUnsignedLeb128()) }) },
	};

	/// <summary>
	/// Returns the reader for an operand type, or null for a type that no instruction takes.
	/// </summary>
	public static OperandReader<T> GetReader<T>()
	{
		object reader;
		_Readers.TryGetValue(typeof(T), out reader);
		return reader as OperandReader<T>;
	}
}
