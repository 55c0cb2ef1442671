/*
 * Builds and recognises watch expressions that read a fixed-width integer at an absolute address.
 * CreateWatchExpression writes the cast text as the preprocessed form of a request. TryParse reads
 * that text back into address, width and signedness while keeping the user's own expression.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ZalmeZa.Debugging;

public struct MemoryCastExpression
{
	public readonly string expression;
	public readonly ulong address;
	public readonly int bits;
	public readonly bool signed;

	public string TypeName
	{
		get { return (signed ? "int" : "uint") + bits.ToString() + "_t"; }
	}

	public MemoryCastExpression(string expression, ulong address, int bits, bool signed)
	{
		this.expression = expression;
		this.address = address;
		this.bits = bits;
		this.signed = signed;
	}

	public static WatchExpressionRequest CreateWatchExpression(string expression, ulong address, int bits, bool signed)
	{
		// For example, address 0x1000 with 16 bits, signed, gives *((int16_t*)0x1000). The address
		// is written in uppercase hex without padding.
		string typeName = (signed ? "int" : "uint") + bits.ToString() + "_t";
		string addressText = "0x" + address.ToString("X");
		string castExpression = "*((" + typeName + "*)" + addressText + ")";
		return new WatchExpressionRequest(expression, castExpression);
	}

	public static MemoryCastExpression? TryParse(WatchExpressionRequest request)
	{
		string text = request.EvaluatableExpression;
		// A cheap check before running the regex: null, empty, or text not starting with * returns
		// null.
		if (string.IsNullOrEmpty(text) || !text.StartsWith("*"))
			return null;

		Match match = CastRegex.Match(text);
		if (!match.Success)
			return null;

		// Group 1 is the whole type name, so a leading u marks it unsigned. Group 2 is the width
		// and group 3 the hex address without its 0x.
		bool isSigned = !match.Groups[1].Value.StartsWith("u");
		int bitCount = int.Parse(match.Groups[2].Value);
		ulong parsedAddress = ulong.Parse(match.Groups[3].Value, NumberStyles.HexNumber);
		return new MemoryCastExpression(request.UserFriendlyExpression, parsedAddress, bitCount, isSigned);
	}

	/// <summary>
	/// The pattern is anchored at both ends, so extra spaces or trailing text make TryParse return
	/// null. The width is not restricted to particular sizes.
	/// </summary>
	private static readonly Regex CastRegex = new Regex(@"^\*\(\((u?int(\d+)_t)\*\)0x([0-9A-Fa-f]+)\)$", RegexOptions.Compiled);
}
