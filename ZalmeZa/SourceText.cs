/*
 * Holds one text both as a string and as UTF-8 bytes, and converts between byte offsets, character
 * offsets and line/column coordinates. The string-based line methods split on '\n' and drop a
 * preceding '\r', while GetLineSpans hands the byte form to LineSplitter. IsMultiByte is set when
 * the byte count differs from the character count, and offset conversions skip their work when it
 * is false. MapOffsets resolves many offsets in one pass over the lines, and ApplyPositions uses
 * it to write coordinates back into ICounted items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;

public class SourceText
{
	public readonly string Text;
	public readonly byte[] Utf8Bytes;
	public readonly bool IsMultiByte;

	/// <summary>
	/// Only '\n' is counted, split by whether a '\r' comes just before it, so a lone '\r' is
	/// ignored; "a\r\nb\nc" gives "1xCRLF + 1xLF".
	/// </summary>
	public static string CountLineEndings(string text)
	{
		int crlfCount = 0;
		int lfCount = 0;
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] == '\n')
			{
				if (i > 0 && text[i - 1] == '\r')
					crlfCount++;
				else
					lfCount++;
			}
		}
		return string.Format("{0}xCRLF + {1}xLF", crlfCount, lfCount);
	}

	public IEnumerable<LineInfo> GetLines()
	{
		int lineNumber = 0;
		int start = 0;
		// Empty text yields no lines, and a trailing '\n' yields no empty last line: "a\n" gives
		// only "a", then start becomes 2, which equals Text.Length.
		while (start < Text.Length)
		{
			int end = Text.IndexOf('\n', start);
			if (end == -1)
				end = Text.Length;
			int length = end - start;
			// On a last line with no '\n', end is Text.Length, so a final '\r' is dropped there
			// too.
			if (end > 0 && Text[end - 1] == '\r')
				length--;
			yield return new LineInfo(Text.Substring(start, length), lineNumber, start);
			start = end + 1;
			lineNumber++;
		}
	}

	public int GetLineForOffset(int offset)
	{
		foreach (TextLine line in GetLineSpans())
		{
			// Line spans come from the byte form, so offset is compared as a byte offset; an
			// offset past every span returns -1.
			if (offset < line.NewlineIndex)
				return line.LineNumber;
		}
		return -1;
	}

	public SourceCoordinates GetCoordinates(int offset)
	{
		foreach (TextLine line in GetLineSpans())
		{
			if (offset < line.NewlineIndex)
			{
				// The byte count into the line is turned into a column by decoding that byte
				// prefix; for a line "é=" and offset line.Start + 2, the prefix decodes to "é" and
				// the column is 1.
				int byteCount = offset - line.Start;
				if (byteCount <= 0)
					return new SourceCoordinates(line.LineNumber, 0);
				string prefix = GetUtf8Substring(line.Start, byteCount);
				return new SourceCoordinates(line.LineNumber, prefix?.Length ?? 0);
			}
		}
		return SourceCoordinates.Invalid;
	}

	public IEnumerable<TextLine> GetLineSpans()
	{
		return LineSplitter.EnumerateByteLines(Utf8Bytes);
	}

	public SourceText(string text)
	{
		Text = text;
		Utf8Bytes = Encoding.UTF8.GetBytes(text);
		// True whenever the text has a character outside ASCII, because each such character takes
		// more than one byte.
		IsMultiByte = Utf8Bytes.Length != Text.Length;
	}

	public SourceText(byte[] data)
	{
		Utf8Bytes = data;
		// The BOM is left out of Text but kept in Utf8Bytes, so byte offsets count its 3 bytes and
		// a BOM alone makes IsMultiByte true.
		if (HasUtf8Bom)
			Text = Encoding.UTF8.GetString(data, 3, data.Length - 3);
		else
			Text = Encoding.UTF8.GetString(data);
		IsMultiByte = Utf8Bytes.Length != Text.Length;
	}

	public int MapOffset(int offset)
	{
		if (!IsMultiByte)
			return offset;
		// ShiftOffsets works on an array in place, so the single offset is wrapped and read back
		// from element 0.
		int[] offsets = new int[] { offset };
		Utf8Helper.ShiftOffsets(Utf8Bytes, offsets);
		return offsets[0];
	}

	public string GetUtf8Substring(int start, int length)
	{
		// Returns null for any range outside the bytes; start equal to the byte length also
		// returns null, even when length is 0.
		if (start < 0 || start >= Utf8Bytes.Length || length < 0 || start + length > Utf8Bytes.Length)
			return null;
		return Encoding.UTF8.GetString(Utf8Bytes, start, length);
	}

	public bool HasUtf8Bom
	{
		get { return Utf8Bytes.Length >= 3 && Utf8Bytes[0] == 0xEF && Utf8Bytes[1] == 0xBB && Utf8Bytes[2] == 0xBF; }
	}

	public int ToByteOffset(int offset)
	{
		if (!IsMultiByte)
			return offset;
		// A character offset is converted by counting the bytes of the text before it, plus 3 for
		// a BOM: in "aé", offset 2 gives 3, or 6 with a BOM. Offsets beyond Text.Length are
		// returned unchanged.
		if (offset <= Text.Length)
		{
			offset = Encoding.UTF8.GetByteCount(Text.Substring(0, offset));
			if (HasUtf8Bom)
				offset += 3;
		}
		return offset;
	}

	public int GetLineStartOffset(int line)
	{
		int lineNumber = 0;
		int start = 0;
		while (start < Text.Length)
		{
			// next ends up just past the '\n', which is the start of the following line.
			int next = Text.IndexOf('\n', start);
			if (next == -1)
				next = Text.Length;
			else
				next++;
			if (line == lineNumber)
				return start;
			start = next;
			lineNumber++;
		}
		// A line number past the last line gives Text.Length.
		return Text.Length;
	}

	public int CoordinatesToByteOffset(SourceCoordinates coords)
	{
		// CharOffset is not checked against the line length, so a large value can land on a later
		// line.
		int offset = GetLineStartOffset(coords.Line) + coords.CharOffset;
		return ToByteOffset(offset);
	}

	public int CoordinatesToCharOffset(SourceCoordinates coords)
	{
		return GetLineStartOffset(coords.Line) + coords.CharOffset;
	}

	public static SourceText LoadFile(string path)
	{
		return new SourceText(File.ReadAllBytes(path));
	}

	/// <summary>
	/// Sorts items in place. The single forward pass over lines below depends on that ascending
	/// order. Keys are passed through Utf8Helper.ShiftOffsets only for multi-byte text with offsets in
	/// UTF-8 bytes.
	/// </summary>
	public List<KeyedItem<MappedPosition, T>> MapOffsets<T>(List<KeyedItem<int, T>> items, OffsetUnit unit, Predicate<T> skipWhitespace = null)
	{
		items.Sort((x, y) => x.Key.CompareTo(y.Key));
		List<KeyedItem<MappedPosition, T>> result = new List<KeyedItem<MappedPosition, T>> { Capacity = items.Count };
		int[] offsets = new int[items.Count];
		for (int i = 0; i < items.Count; i++)
			offsets[i] = items[i].Key;

		// After this step the offsets are compared with indices into Text.
		if (IsMultiByte && unit == OffsetUnit.Utf8Bytes)
			Utf8Helper.ShiftOffsets(Utf8Bytes, offsets);

		int index = 0;
		int line = 0;
		int lineStart = 0;
		while (lineStart < Text.Length)
		{
			int lineEnd = Text.IndexOf('\n', lineStart);
			int nextLineStart;
			// For a last line with no '\n', lineEnd is Text.Length, so an offset equal to
			// Text.Length is mapped to the end of that line.
			if (lineEnd == -1)
				lineEnd = nextLineStart = Text.Length;
			else
				nextLineStart = lineEnd + 1;

			// An offset equal to lineEnd, the index of the '\n', belongs to this line: in
			// "ab\ncd", offset 2 maps to (0,2) and offset 3 maps to (1,0).
			while (index < items.Count && offsets[index] <= lineEnd)
			{
				SourceCoordinates coords = new SourceCoordinates(line, offsets[index] - lineStart);
				// When the predicate accepts the item, only the column moves past the whitespace
				// at that offset; the stored Offset keeps the unshifted position.
				if (skipWhitespace != null && skipWhitespace(items[index].Value))
					coords = coords.AddChars(CStyleTokenizer.CountWhitespace(Text, offsets[index]));
				result.Add(new KeyedItem<MappedPosition, T>(new MappedPosition(coords, offsets[index]), items[index].Value));
				index++;
			}

			// Stops scanning lines as soon as every offset is placed.
			if (index >= items.Count)
				break;

			lineStart = nextLineStart;
			line++;
		}

		// This catches offsets equal to Text.Length when the text ends in '\n' or is empty: for
		// "ab\n", offset 3 maps to (1,0). Offsets beyond Text.Length are never added, so the
		// result can be shorter than items.
		while (index < items.Count && offsets[index] == Text.Length)
		{
			SourceCoordinates coords = new SourceCoordinates(line, 0);
			result.Add(new KeyedItem<MappedPosition, T>(new MappedPosition(coords, offsets[index]), items[index].Value));
			index++;
		}

		return result;
	}

	public void ApplyPositions(IEnumerable<ICounted> items, OffsetUnit unit)
	{
		List<KeyedItem<int, ICounted>> keyed = items.Select(item => new KeyedItem<int, ICounted>(item.Position, item)).ToList();
		// Enabled IRangeSetting items have their caret moved past whitespace. An item whose offset
		// falls outside the text is not assigned a Caret.
		foreach (KeyedItem<MappedPosition, ICounted> mapped in MapOffsets(keyed, unit, IsHiddenMarker))
			mapped.Value.Caret = mapped.Key.Coordinates;
	}

	static bool IsHiddenMarker(ICounted item)
	{
		IRangeSetting setting = item as IRangeSetting;
		return setting != null && setting.IsEnabled;
	}

	public void AssignHighlights(IEnumerable<ICaretHolder> holders)
	{
		// The single pass over lines below depends on this line-then-column order.
		ICaretHolder[] sorted = holders.OrderBy(h => h.Caret.Line).ThenBy(h => h.Caret.CharOffset).ToArray();
		int index = 0;
		foreach (LineInfo line in GetLines())
		{
			for (; index < sorted.Length; index++)
			{
				SourceCoordinates caret = sorted[index].Caret;
				// A caret on a line before the current one is skipped. A caret past the last line
				// never gets an Anchor.
				if (caret.Line < line.LineNumber)
					continue;
				if (caret.Line > line.LineNumber)
					break;

				// The scan starts one character after the caret, so the caret's own character is
				// always included. In "foo(bar)" with the caret at 4, the scan moves over 'a' and
				// 'r', stops at ')' at 7, and the length is 3.
				int end = Math.Min(caret.CharOffset + 1, line.Text.Length);
				for (; end >= 0 && end < line.Text.Length; end++)
				{
					if (!CStyleTokenizer.IsIdentifierChar(line.Text[end]))
						break;
				}

				sorted[index].Anchor = new HighlightRange { Line = line.LineNumber, Start = caret.CharOffset, Length = end - caret.CharOffset, Text = line.Text };
			}
		}
	}

	public string GetTrimmedLineText(int lineStart, int caret, CStyleTokenizer tokenizer)
	{
		// A negative line start gives an empty string.
		if (lineStart < 0)
			return "";

		// The line ends at the next '\n' byte, searched from the caret when one is given. A '\r'
		// before it stays in the text until the final Trim.
		int end = caret < 0 ? lineStart : caret;
		while (end < Utf8Bytes.Length && Utf8Bytes[end] != '\n')
			end++;

		string text = Encoding.UTF8.GetString(Utf8Bytes, lineStart, end - lineStart);
		int caretChar = 0;
		// Converts the caret's byte offset to a character count by stepping over whole UTF-8
		// sequences, at least one byte per step: in "é=" a caret at byte 2 gives caretChar 1.
		if (caret > lineStart && caret < Utf8Bytes.Length)
		{
			int byteCount = caret - lineStart;
			int pos = 0;
			while (pos < byteCount)
			{
				int sequenceLength = Utf8Helper.GetSequenceLength(Utf8Bytes[lineStart + pos]);
				pos += Math.Max(1, sequenceLength);
				caretChar++;
			}
		}

		CStyleTokenizer.TokenType state = CStyleTokenizer.TokenType.Whitespace;
		CStyleTokenizer.Token[] tokens = tokenizer.Tokenize(text, ref state, 0);
		for (int i = 0; i < tokens.Length; i++)
		{
			// Cuts the line before the first token that starts after the caret; in "a = b" with
			// the caret on '=', the result is "a =". If no token starts after the caret, the whole
			// line is returned trimmed.
			if (tokens[i].StartPosition > caretChar)
				return text.Substring(0, tokens[i].StartPosition).Trim();
		}
		return text.Trim();
	}

	/// <summary>
	/// Offset is the character index in Text where the line starts, as produced by GetLines.
	/// </summary>
	public struct LineInfo
	{
		public readonly string Text;
		public readonly int LineNumber;
		public readonly int Offset;

		public LineInfo(string text, int lineNumber, int offset)
		{
			Text = text;
			LineNumber = lineNumber;
			Offset = offset;
		}
	}

	public struct KeyedItem<TKey, TValue>
	{
		public readonly TKey Key;
		public readonly TValue Value;

		public KeyedItem(TKey key, TValue value)
		{
			Key = key;
			Value = value;
		}

		public override string ToString()
		{
			return string.Format("{0} @{1}", Value, Key);
		}
	}

	/// <summary>
	/// Offset is the offset after any UTF-8 shift, and Coordinates may have been moved past
	/// whitespace.
	/// </summary>
	public struct MappedPosition
	{
		public SourceCoordinates Coordinates;
		public int Offset;

		public MappedPosition(SourceCoordinates coordinates, int offset)
		{
			Coordinates = coordinates;
			Offset = offset;
		}

		public override string ToString()
		{
			return Coordinates.ToString();
		}
	}
}
