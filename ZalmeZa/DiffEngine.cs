using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The token and line helpers of TextDiffer and OutlineDiffer: splitting a line into diff tokens,
/// dropping hunks that only touch trivial items, turning token hunks into character hunks and
/// walking the unchanged lines between hunks.
/// </summary>
public static class DiffEngine
{
	/// <summary>
	/// A run of word characters, a run of whitespace or one other character; LineIndex is the
	/// line the token came from and Offset its column there.
	/// </summary>
	public struct DiffToken
	{
		public string Text;
		public int LineIndex;
		public int Offset;

		public override string ToString() => Text;
	}

	public struct Step
	{
		public bool IsMatch;
		public int OriginalIndex;
		public int ModifiedIndex;
	}

	public delegate void LinePairHandler(int originalLine, int modifiedLine);

	public static IEnumerable<DiffToken> Tokenize(string text, int lineIndex, bool skipWhitespace)
	{
		int pos = 0;
		while (pos < text.Length)
		{
			int start = pos;
			char c = text[pos];
			if (char.IsLetterOrDigit(c) || c == '_')
				while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
					pos++;
			else if (char.IsWhiteSpace(c))
				while (pos < text.Length && char.IsWhiteSpace(text[pos]))
					pos++;
			else
				pos++;
			if (skipWhitespace && char.IsWhiteSpace(c))
				continue;
			yield return new DiffToken { Text = text.Substring(start, pos - start), LineIndex = lineIndex, Offset = start };
		}
	}

	/// <summary>
	/// Leaves out the hunks that replace items one for one where every replaced item is trivial;
	/// the caller then compares those items pairwise like unchanged ones.
	/// </summary>
	public static IEnumerable<LineMap.DiffHunk> FilterHunks(IEnumerable<LineMap.DiffHunk> hunks, int originalCount, Func<int, bool> isTrivial)
	{
		foreach (var hunk in hunks)
		{
			bool trivial = hunk.LengthA > 0 && hunk.LengthA == hunk.LengthB && hunk.EndA <= originalCount;
			for (int i = hunk.StartA; trivial && i < hunk.EndA; i++)
				trivial = isTrivial(i);
			if (!trivial)
				yield return hunk;
		}
	}

	/// <summary>
	/// Joins hunks that touch, where one ends at the original line the next starts at, and drops
	/// hunks that change nothing.
	/// </summary>
	public static List<LineMap.DiffHunk> MergeAdjacentHunks(IEnumerable<LineMap.DiffHunk> hunks)
	{
		var result = new List<LineMap.DiffHunk>();
		foreach (var hunk in hunks)
		{
			if (!hunk.HasChanges)
				continue;
			int last = result.Count - 1;
			if (last >= 0 && result[last].EndA == hunk.StartA && result[last].EndB == hunk.StartB)
			{
				var merged = result[last];
				merged.LengthA += hunk.LengthA;
				merged.LengthB += hunk.LengthB;
				result[last] = merged;
			}
			else
				result.Add(hunk);
		}
		return result;
	}

	/// <summary>
	/// Turns a hunk of token indexes into a hunk of character offsets in the two texts.
	/// </summary>
	public static LineMap.DiffHunk ToCharacterHunk(LineMap.DiffHunk hunk, DiffToken[] originalTokens, DiffToken[] modifiedTokens, int originalLength, int modifiedLength)
	{
		int startA = OffsetOf(originalTokens, hunk.StartA, originalLength);
		int startB = OffsetOf(modifiedTokens, hunk.StartB, modifiedLength);
		return new LineMap.DiffHunk
		{
			StartA = startA,
			StartB = startB,
			LengthA = OffsetOf(originalTokens, hunk.EndA, originalLength) - startA,
			LengthB = OffsetOf(modifiedTokens, hunk.EndB, modifiedLength) - startB,
		};
	}

	static int OffsetOf(DiffToken[] tokens, int index, int textLength) => index < tokens.Length ? tokens[index].Offset : textLength;

	/// <summary>
	/// Walks both sequences in step: items between hunks are matches, items inside a hunk are
	/// reported alone, removed ones first.
	/// </summary>
	public static IEnumerable<Step> EnumerateSteps(IEnumerable<LineMap.DiffHunk> hunks, int originalCount, int modifiedCount)
	{
		int a = 0, b = 0;
		foreach (var hunk in hunks)
		{
			for (; a < hunk.StartA && b < hunk.StartB; a++, b++)
				yield return new Step { IsMatch = true, OriginalIndex = a, ModifiedIndex = b };
			for (; a < hunk.EndA; a++)
				yield return new Step { OriginalIndex = a, ModifiedIndex = -1 };
			for (; b < hunk.EndB; b++)
				yield return new Step { OriginalIndex = -1, ModifiedIndex = b };
		}
		for (; a < originalCount && b < modifiedCount; a++, b++)
			yield return new Step { IsMatch = true, OriginalIndex = a, ModifiedIndex = b };
	}

	/// <summary>
	/// The edit that replaces the hunk's original lines with its modified lines. With
	/// ignoreLineEndings the new text's CRLF line breaks become LF.
	/// </summary>
	public static TextEdit CreateTextEdit(LineMap.DiffHunk hunk, TextBlock2 original, TextBlock2 modified, bool ignoreLineEndings)
	{
		var text = new StringBuilder();
		for (int i = hunk.StartB; i < hunk.EndB; i++)
			text.Append(modified.Lines[i].GetText(modified.Text, AccessMask.IncludeCarriageReturn | AccessMask.IncludeTerminator));
		string newText = ignoreLineEndings ? text.ToString().Replace("\r\n", "\n") : text.ToString();
		return new TextEdit(new SourceRange(LineStart(original, hunk.StartA), LineStart(original, hunk.EndA)), newText);
	}

	/// <summary>
	/// A line past the last one stands for the end of the text.
	/// </summary>
	static SourceCoordinates LineStart(TextBlock2 block, int line)
	{
		if (line < block.LineCount)
			return new SourceCoordinates(line, 0);
		if (block.LineCount == 0)
			return new SourceCoordinates(0, 0);
		var last = block.Lines[block.LineCount - 1];
		return new SourceCoordinates(block.LineCount - 1, last.TotalLength);
	}

	/// <summary>
	/// Walks the lines that no hunk touches, in both texts at once.
	/// </summary>
	public struct UnchangedLineCursor
	{
		int _Original, _Modified;

		public struct LineRun
		{
			public int OriginalStart, ModifiedStart, Count;

			public void Report(LinePairHandler handler)
			{
				for (int i = 0; i < Count; i++)
					handler(OriginalStart + i, ModifiedStart + i);
			}
		}

		LineRun MoveTo(int original, int modified, int nextOriginal, int nextModified)
		{
			var run = new LineRun { OriginalStart = _Original, ModifiedStart = _Modified, Count = Math.Max(0, Math.Min(original - _Original, modified - _Modified)) };
			_Original = nextOriginal;
			_Modified = nextModified;
			return run;
		}

		/// <summary>
		/// The unchanged lines before the hunk; the cursor then stands after it.
		/// </summary>
		public LineRun SkipHunk(LineMap.DiffHunk hunk) => MoveTo(hunk.StartA, hunk.StartB, hunk.EndA, hunk.EndB);

		/// <summary>
		/// The unchanged lines before a changed line pair; the cursor then stands after the pair.
		/// </summary>
		public LineRun SkipTo(int originalLine, int modifiedLine) => MoveTo(originalLine, modifiedLine, originalLine + 1, modifiedLine + 1);

		public LineRun SkipToEnd(int originalCount, int modifiedCount) => MoveTo(originalCount, modifiedCount, originalCount, modifiedCount);
	}
}
