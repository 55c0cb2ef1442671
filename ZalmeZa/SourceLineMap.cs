/*
 * Maps a snippet's logical line positions to lines of a file. Without LineNumbers the mapping is
 * identity over Lines; with it, logical position i refers to Lines[LineNumbers[i]], so a snippet
 * can cover file lines that are not adjacent. GetNextLine steps forward through the same mapping
 * by source index, and LineIndex wraps a 0-based logical position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Text;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;

public class SourceLineMap
{
	public string[] Lines;

	//For some snippets we might need to track the actual line numbers.
	public int[] LineNumbers;

	public DocumentPath FilePath;

	Dictionary<int, int> NextLines;

	/// <summary>
	/// Uses the length of LineNumbers when it is set, otherwise the length of Lines, and 0 when
	/// both are null.
	/// </summary>
	public int LogicalLength
	{
		get
		{
			if (LineNumbers == null)
				return Lines?.Length ?? 0;
			return LineNumbers.Length;
		}
	}

	/// <summary>
	/// Returns null for a position outside the map or for a mapped index outside Lines.
	/// </summary>
	public string GetLine(LineIndex index)
	{
		int l = index.ZeroBasedIndex;
		if (LineNumbers != null)
		{
			if(l >= 0 && l < LineNumbers.Length)
			{
				int snippetLine = LineNumbers[l];
				if(Lines != null && snippetLine >= 0 && snippetLine < Lines.Length)
					return Lines[snippetLine];

			}
			return null;
		}

		return Lines?.TryGet(l);
	}

	public int ToSourceLine(LineIndex lineNumber, bool fallbackLinear = false)
	{
		if (LineNumbers == null)
			return lineNumber.ZeroBasedIndex;

		int i = lineNumber.ZeroBasedIndex;
		if (i >= 0 && i < LineNumbers.Length)
			return LineNumbers[i];

		return -1;
	}

	/// <summary>
	/// Takes a source index, not a logical position. Example: with LineNumbers {3, 4, 9}, 4 gives
	/// 9, while 9 and any unlisted index give -1; the lookup table is built on the first call and
	/// then reused.
	/// </summary>
	public int GetNextLine(int index)
	{
		if (LineNumbers == null)
			return index + 1;

		int next;
		if(NextLines == null)
		{
			NextLines = new Dictionary<int, int>();

			for (int i = 0; i + 1 < LineNumbers.Length; i++)
				NextLines[LineNumbers[i]] = LineNumbers[i + 1];
		}

		if (NextLines.TryGetValue(index, out next))
			return next;
		return -1;
	}

	public struct LineIndex : IEquatable<LineIndex>
	{
		public LineIndex(int zeroBasedIndex)
		{
			ZeroBasedIndex = zeroBasedIndex;
		}

		public int ZeroBasedIndex { get; set; }

		public override string ToString()
		{
			// Prints, for example, "SnippetLineNumber { ZeroBasedIndex = 5 }".
			var builder = new StringBuilder("SnippetLineNumber");
			builder.Append(" { ");
			if (PrintMembers(builder))
				builder.Append(' ');
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append("ZeroBasedIndex = ");
			builder.Append(ZeroBasedIndex.ToString());
			return true;
		}

		public static bool operator !=(LineIndex left, LineIndex right)
		{
			return !(left == right);
		}

		public static bool operator ==(LineIndex left, LineIndex right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			return EqualityComparer<int>.Default.GetHashCode(ZeroBasedIndex);
		}

		public override bool Equals(object obj)
		{
			return obj is LineIndex other && Equals(other);
		}

		public bool Equals(LineIndex other)
		{
			return EqualityComparer<int>.Default.Equals(ZeroBasedIndex, other.ZeroBasedIndex);
		}

		public void GetIndex(out int zeroBasedIndex)
		{
			zeroBasedIndex = ZeroBasedIndex;
		}
	}
}
