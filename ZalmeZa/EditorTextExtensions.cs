/*
 * Text helpers over documents and editors. They treat ThreadId as the line count and GetFrame(i)
 * as line i. GetTextInRange gathers text across lines while holding a lock on doc.State.
 * GetWordRange finds word bounds around a position, trying the editor first and the line text
 * second. GetAllLines copies every line's Text into an array.
 */
using ZalmeZa.Editor.Coordinates;
using System;
using System.Linq;
using System.Text;

public static class EditorTextExtensions
{
	///<summary>Get the text using the document's lock</summary>
	public static string GetTextInRange(this IDebugSession doc, SourceRange range)
	{
		lock (doc.State)
		{
			// Reversed ranges are swapped so the loop always walks from the earlier position to
			// the later one.
			if (range.InclusiveStart >= range.ExclusiveEnd)
				range = new SourceRange(range.ExclusiveEnd, range.InclusiveStart);
			StringBuilder sb = new StringBuilder();
			// The last usable line index is ThreadId - 1, and the range end is clamped to it.
			var maxLine = doc.ThreadId - 1;
			var lastLine = Math.Min(range.ExclusiveEnd.Line, maxLine);
			for (int i = range.InclusiveStart.Line; i <= lastLine; i++)
			{
				var text = doc.GetFrame(i).FullText;
				int start, end;
				if (i == range.InclusiveStart.Line)
				{
					start = range.InclusiveStart.CharOffset;
					if (i == range.ExclusiveEnd.Line)
						end = range.ExclusiveEnd.CharOffset;
					else
						end = int.MaxValue;
				}
				else
					start = 0;
				if (i == lastLine)
					end = range.ExclusiveEnd.CharOffset;
				else
					end = int.MaxValue;
				// On the last line an end offset of 0 takes nothing, so the loop stops. A null
				// line also ends it. Earlier lines use FullText whole from their start, keeping
				// their line breaks.
				if (end == 0 || text == null)
					break;
				if (i == lastLine)
					text = text.TrimEnd('\r', '\n');
				if (start > text.Length)
					start = text.Length;
				if (end > text.Length)
					end = text.Length;
				// After clamping, only a negative start or an end before start can still reach
				// this throw.
				if (start < 0 || start > text.Length || end < start)
					throw new Exception("Invalid text range: " + range);
				sb.Append(text.Substring(start, end - start));
			}
			return sb.ToString();
		}
	}
	public static SourceRange GetWordRange(this ISession4 ed, CustomKind purpose, bool skipWhitespace, SourceCoordinates? coords = null)
	{
		// Without explicit coordinates, the editor's caret is used.
		var tmp = coords ?? ed.Editor2.Caret;
		if (!tmp.Valid)
			return SourceRange.Invalid;
		var lineText = ed.Document.GetFrame(tmp.Line).Text;
		if (lineText == null)
			return SourceRange.Invalid;
		// When searching backward, trailing whitespace is skipped first. For "foo  " at offset 5
		// the offset steps to 3, so the word "foo" is found.
		if (purpose == CustomKind.Backward && skipWhitespace && lineText != null)
			while (tmp.CharOffset > 0 && tmp.CharOffset <= lineText.Length && char.IsWhiteSpace(lineText[tmp.CharOffset - 1]))
				tmp.CharOffset--;
		// The editor's own word extents are preferred; if they are missing or invalid,
		// character-type ranges are computed from the line text.
		var extents = ed.Editor?.GetWordExtents(tmp, purpose) ?? SourceRange.Invalid;
		if (!extents.IsValid)
			extents = CStyleTokenizer.GetCharacterTypeSelectionRanges(lineText, tmp, purpose);
		return extents;
	}
	public static string[] GetAllLines(this IDebugSession document)
	{
		string[] ret = new string[document.ThreadId];
		for (int i = 0; i < ret.Length; i++) ret[i] = document.GetFrame(i).Text;
		return ret;
	}
}
