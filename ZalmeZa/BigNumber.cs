using System;
using System.Numerics;

/// <summary>
/// An arbitrary-size integer held as 32-bit words, least significant word first, with a sign.
/// It sits on System.Numerics.BigInteger.
/// </summary>
public struct BigNumber : IEquatable<BigNumber>
{
	readonly BigInteger _Value;

	BigNumber(BigInteger value)
	{
		_Value = value;
	}

	public BigNumber(int value)
	{
		_Value = value;
	}

	public BigNumber(uint[] words, bool negative)
	{
		BigInteger value = BigInteger.Zero;
		for (int i = words.Length - 1; i >= 0; i--)
			value = (value << 32) | words[i];
		_Value = negative ? -value : value;
	}

	public static BigNumber Multiply(BigNumber left, BigNumber right, TextAlignment alignment)
	{
		return new BigNumber(left._Value * right._Value);
	}

	public static BigNumber Modulo(BigNumber value, BigNumber modulus, ResultKind kind)
	{
		return new BigNumber(BigInteger.Remainder(value._Value, modulus._Value));
	}

	public void ToUInt32Array(out uint[] words, out bool negative)
	{
		negative = _Value.Sign < 0;
		BigInteger value = BigInteger.Abs(_Value);
		var list = new System.Collections.Generic.List<uint>();
		while (!value.IsZero)
		{
			list.Add((uint)(value & uint.MaxValue));
			value >>= 32;
		}
		words = list.ToArray();
	}

	public bool Equals(BigNumber other) => _Value.Equals(other._Value);

	public override bool Equals(object obj) => obj is BigNumber other && Equals(other);

	public override int GetHashCode() => _Value.GetHashCode();

	public override string ToString() => _Value.ToString();
}
