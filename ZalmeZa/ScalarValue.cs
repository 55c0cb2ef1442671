using System;
using System.Globalization;
using MeldeTia.Collections;
using ZalmeZa.Debugging;

/// <summary>
/// A value of a watched expression that can be plotted: an integer of a given width and sign, or a
/// floating-point number. It is written to trace and replay data as a kind byte and its payload.
/// </summary>
public abstract class ScalarValue
{
	const byte IntegerKind = 1, FloatingPointKind = 2;

	public abstract double GetDoubleValue();

	public abstract string FormatValue(PortableValueFormattingOptions options);

	public abstract void WriteTo(PrimitiveWriter writer);

	public abstract void WriteTo(CompactArray<byte> buffer);

	public static ScalarValue CreateFloatingPoint(double value) => new FloatingPointValue(value);

	public static ScalarValue FromDouble(double value) => new FloatingPointValue(value);

	public static ScalarValue FromSingle(float value) => new FloatingPointValue(value);

	public static ScalarValue CreateIntegral(ulong value, int sizeInBits, bool isSigned, bool isPointer) => new IntegerValue(value, sizeInBits, isSigned, isPointer);

	public static ScalarValue CreateInteger(ulong value, int sizeInBits, bool isSigned, bool hexadecimal) => new IntegerValue(value, sizeInBits, isSigned, hexadecimal);

	public static ScalarValue ReadScalar(ref ByteReader reader)
	{
		byte kind = reader.ReadByte();
		if (kind == FloatingPointKind)
			return new FloatingPointValue(BitConverter.ToDouble(reader.ReadBytes(8), 0));
		if (kind != IntegerKind)
			throw new InvalidOperationException("Unknown scalar kind " + kind);
		int bits = reader.ReadByte();
		byte flags = reader.ReadByte();
		return new IntegerValue(reader.ReadUInt64(), bits, (flags & 1) != 0, (flags & 2) != 0);
	}

	public sealed class IntegerValue : ScalarValue
	{
		public readonly ulong RawValue;
		public readonly int SizeInBits;
		public readonly bool IsSigned;
		public readonly bool IsHexadecimal;

		public IntegerValue(ulong rawValue, int sizeInBits, bool isSigned, bool isHexadecimal)
		{
			SizeInBits = sizeInBits;
			IsSigned = isSigned;
			IsHexadecimal = isHexadecimal;
			RawValue = sizeInBits > 0 && sizeInBits < 64 ? rawValue & ((1UL << sizeInBits) - 1) : rawValue;
		}

		/// <summary>
		/// The raw bits read as signed, with the sign bit of the value's width extended.
		/// </summary>
		public long SignedValue
		{
			get
			{
				if (SizeInBits > 0 && SizeInBits < 64 && (RawValue & (1UL << (SizeInBits - 1))) != 0)
					return (long)(RawValue | ~((1UL << SizeInBits) - 1));
				return (long)RawValue;
			}
		}

		public override double GetDoubleValue() => IsSigned ? SignedValue : RawValue;

		public override string FormatValue(PortableValueFormattingOptions options)
		{
			int radix = IsHexadecimal ? 16 : options.PrimaryRadix;
			if (radix == 16)
				return "0x" + RawValue.ToString("x", CultureInfo.InvariantCulture);
			return IsSigned ? SignedValue.ToString(CultureInfo.InvariantCulture) : RawValue.ToString(CultureInfo.InvariantCulture);
		}

		byte Flags => (byte)((IsSigned ? 1 : 0) | (IsHexadecimal ? 2 : 0));

		public override void WriteTo(PrimitiveWriter writer)
		{
			writer.WriteByte(IntegerKind);
			writer.WriteByte((byte)SizeInBits);
			writer.WriteByte(Flags);
			writer.WriteUInt64(RawValue);
		}

		public override void WriteTo(CompactArray<byte> buffer)
		{
			buffer.Add(IntegerKind);
			buffer.Add((byte)SizeInBits);
			buffer.Add(Flags);
			buffer.AddRange(BitConverter.GetBytes(RawValue));
		}

		public override bool Equals(object obj) => obj is IntegerValue other && other.RawValue == RawValue && other.SizeInBits == SizeInBits && other.IsSigned == IsSigned && other.IsHexadecimal == IsHexadecimal;

		public override int GetHashCode() => RawValue.GetHashCode() ^ SizeInBits;

		public override string ToString() => FormatValue(default(PortableValueFormattingOptions));
	}

	public sealed class FloatingPointValue : ScalarValue
	{
		public readonly double Value;

		public FloatingPointValue(double value)
		{
			Value = value;
		}

		public override double GetDoubleValue() => Value;

		public override string FormatValue(PortableValueFormattingOptions options) => Value.ToString(CultureInfo.InvariantCulture);

		public override void WriteTo(PrimitiveWriter writer)
		{
			writer.WriteByte(FloatingPointKind);
			writer.WriteDouble(Value);
		}

		public override void WriteTo(CompactArray<byte> buffer)
		{
			buffer.Add(FloatingPointKind);
			buffer.AddRange(BitConverter.GetBytes(Value));
		}

		public override bool Equals(object obj) => obj is FloatingPointValue other && other.Value.Equals(Value);

		public override int GetHashCode() => Value.GetHashCode();

		public override string ToString() => FormatValue(default(PortableValueFormattingOptions));
	}
}
