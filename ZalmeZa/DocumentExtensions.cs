/*
 * Helpers over the editor's text interfaces that read one line, the whole text or its lines, give
 * the range spanning a document, and find the word around a position from that line's text alone.
 * For code completion, GetCompletionFilter returns what was typed between a start position and the
 * caret on one line, and InsertCompletionText replaces the word at the caret with the chosen text
 * and moves the caret to just after it.
 */
using ZalmeZa.Editor.Coordinates;
using System;

public static class DocumentExtensions
{
	public static SourceRange GetWordRange(this ITextExtractor lmsLineCopy, SourceCoordinates coords, CustomKind preferredSelectionType)
	{
		return CStyleTokenizer.GetCharacterTypeSelectionRanges(lmsLineCopy.GetLineText(coords.Line), coords, preferredSelectionType);
	}

	public static SourceRange GetDocumentRange(this IOutlineNode document)
	{
		int count = document.LineCount;
		// An empty document gives the empty range at (0,0) instead of asking for the length of
		// line -1.
		if (count <= 0)
			return new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(0, 0));
		int last = count - 1;
		int lastLineLength = document.GetVisibleLengthOfLine(last);
		return new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(last, lastLineLength));
	}

	public static string GetLineText(this ITextExtractor document, int line)
	{
		// int.MaxValue as the end column takes the rest of the line whatever its length.
		return document.ExtractText(new SourceRange(new SourceCoordinates(line, 0), new SourceCoordinates(line, int.MaxValue)), true);
	}

	public static string GetFullText(this IOutlineNode document)
	{
		return document.ExtractText(SourceRange.EntireDocument, true);
	}

	public static string[] GetLines(this IOutlineNode document)
	{
		// Splits on '\n' only, so the '\r' of a CRLF ending stays at the end of each line; a null
		// full text gives null.
		return document.GetFullText()?.Split(new[] { '\n' });
	}

	/// <summary>
	/// Computes the filter wherever the cursor is.
	/// </summary>
	/// <param name="reporter">Reporter object, which will receive the diagnostic output.</param>
	public static string GetCompletionFilter(this ITextEditor document, SourceCoordinates caretPosition, out SourceRange range, out bool isContinuationFromPrevious, ILogger2 reporter = null)
	{
		range = default;
		isContinuationFromPrevious = false;
		try
		{
			var currentPosition = document.CaretPosition;
			range = new SourceRange(caretPosition, currentPosition);

			// Empty when the caret is not after the start or has moved to another line.
			if (currentPosition <= caretPosition || range.InclusiveStart.Line != range.ExclusiveEnd.Line)
				return "";
			int length = range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset;
			// Reads from the start to the end of the line so that the character right after the
			// filter can be inspected.
			string line = document.ExtractText(new SourceRange(range.InclusiveStart, range.ExclusiveEnd.WithCharOffset(int.MaxValue)), true);
			string filter = line.Substring(0, length);

			// True when the filter reaches the line end or the next character is not a word
			// character; e.g. "foo bar" with length 3 gives filter "foo" followed by ' ', so true.
			isContinuationFromPrevious = filter.Length == line.Length || !CStyleTokenizer.IsWordCharacter(line[filter.Length]);

			if (reporter != null)
				reporter.Write($"Updated filter for ({range}): '{filter}' ({filter?.Length} characters)", PrintFlags.None);
			return filter;
		}
		catch(Exception ex)
		{
			// Any exception, such as Substring given a length beyond the extracted text, is logged
			// and gives an empty filter.
			reporter?.ReportError(ex, "while trying to compute completion filter", LineFlags.NoInteractionNeeded);
			return "";
		}
	}

	public static SourceCoordinates InsertCompletionText(this ITextEditor document, string newText, bool replaceWithFilteredSubstringOnly = false, bool appendSpace = false)
	{
		var typedPosition = document.CaretPosition;
		var range = document.GetWordRange(typedPosition, CustomKind.Undefined);
		// When the caret lies inside a one-line word, only the part before the caret is replaced
		// and the rest of the word is kept; e.g. word 4-10 with caret at 7 replaces only 4-7. The
		// space is appended only in this case.
		if(replaceWithFilteredSubstringOnly && typedPosition.Line == range.InclusiveStart.Line && typedPosition.Line == range.ExclusiveEnd.Line && typedPosition.CharOffset < range.ExclusiveEnd.CharOffset)
		{
			range = new SourceRange(range.InclusiveStart, range.ExclusiveEnd.WithCharOffset(typedPosition.CharOffset));
			if(appendSpace)
				newText += " ";
		}
		document.ReplaceText(SourceRange.MakeSingleLine(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset), newText);
		// The caret lands right after the inserted text: start 4 plus a 6-character completion
		// gives offset 10.
		SourceCoordinates newPosition = range.InclusiveStart.WithCharOffset(range.InclusiveStart.CharOffset + newText.Length);
		document.CaretPosition = newPosition;
		return newPosition;
	}
}
