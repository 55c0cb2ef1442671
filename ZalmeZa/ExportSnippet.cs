/*
 * Builds source ranges to export from a semantic outline node, with the part chosen by a
 * ColorScheme value. Dark snippets also carry text, either ";" or a caller's prefix. Light covers
 * the node's opening lines, Custom its closing part, and HighContrast the whole node. The Try
 * methods return null for a scheme they do not handle. A handled scheme with unusable input gives
 * a snippet whose range is SourceRange.Invalid, the same value as Empty.
 */
using System;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public struct ExportSnippet
{
	public SourceRange Range;
	public readonly string Text;

	public ExportSnippet(SourceRange range, string text = null)
	{
		Range = range;
		Text = text;
	}

	public bool IsRangeValid => Range.IsValid;

	public ExportSnippet(SourceCoordinates rangeStart, SourceCoordinates rangeEnd)
	{
		Range = new SourceRange(rangeStart, rangeEnd);
		Text = null;
	}

	/// <summary>
	/// HighContrast and Dark both give the node's entire range with no text. Any other scheme
	/// throws NotImplementedException naming the node type and the scheme.
	/// </summary>
	public static ExportSnippet CreateWholeNode(ISemanticOutlineNode node, ColorScheme restoreType)
	{
		switch (restoreType)
		{
			case ColorScheme.HighContrast:
				return new ExportSnippet(node.EntireRange);
			case ColorScheme.Dark:
				return new ExportSnippet(node.EntireRange);
			default:
				throw new NotImplementedException(string.Format("{0} does not implement export to {1}", node.GetType(), restoreType));
		}
	}

	/// <summary>
	/// Only Dark, Light and Custom are handled here; HighContrast and any other value return null.
	/// </summary>
	public static ExportSnippet? TryCreateFromCoordinates(ISemanticOutlineNode node, ColorScheme restoreType, SourceCoordinates signatureEnd, SourceCoordinates blockStart, SourceCoordinates productiveRangeStart)
	{
		if (restoreType == ColorScheme.Dark)
		{
			if (!productiveRangeStart.Valid)
			{
				// Dark without a usable productive start defers to the node's own BuildQuote for
				// HighContrast.
				return node.BuildQuote(ColorScheme.HighContrast);
			}
			return new ExportSnippet(new SourceRange(node.EntireRange.InclusiveStart, productiveRangeStart), ";");
		}

		if (restoreType == ColorScheme.Light)
		{
			// The end is moved one character past signatureEnd, so the character at signatureEnd
			// falls inside the exclusive end.
			return new ExportSnippet(node.EntireRange.InclusiveStart, signatureEnd.WithCharDelta(1));
		}

		if (restoreType == ColorScheme.Custom)
		{
			return new ExportSnippet(blockStart, node.EntireRange.ExclusiveEnd);
		}

		return null;
	}

	public static ExportSnippet? TryCreateFromLineCount(ISemanticOutlineNode node, ColorScheme restoreType, int countOfCommentLines, int countOfProductiveLines)
	{
		var erange = node.EntireRange;
		if (restoreType == ColorScheme.Dark)
		{
			if (countOfCommentLines <= 0)
				return new ExportSnippet(SourceRange.Invalid);
			return new ExportSnippet(new SourceRange(erange.InclusiveStart, new SourceCoordinates(erange.InclusiveStart.Line + countOfCommentLines - 1, int.MaxValue)), ";");
		}

		if (restoreType == ColorScheme.Light)
		{
			if (countOfCommentLines <= 0)
				return new ExportSnippet(SourceRange.Invalid);
			return new ExportSnippet(erange.InclusiveStart, new SourceCoordinates(erange.InclusiveStart.Line + countOfCommentLines - 1, int.MaxValue));
		}

		if (restoreType == ColorScheme.Custom)
		{
			if (countOfProductiveLines <= 0)
				return new ExportSnippet(SourceRange.Invalid);
			return new ExportSnippet(new SourceCoordinates(erange.ExclusiveEnd.Line - countOfProductiveLines + 1, 0), erange.ExclusiveEnd);
		}
		return null;
	}

	public static ExportSnippet CreateFromLine(ISemanticOutlineNode node, ColorScheme restoreType, SourceCoordinates productiveRangeStart, string prefix)
	{
		var erange = node.EntireRange;
		var productiveLines = productiveRangeStart.Line - erange.InclusiveStart.Line + 1;
		var nonProductiveLines = 0;
		if (restoreType == ColorScheme.Dark)
		{
			if (productiveLines <= 0 || !productiveRangeStart.Valid)
				return new ExportSnippet(SourceRange.Invalid);
			return new ExportSnippet(new SourceRange(erange.InclusiveStart, productiveRangeStart), prefix);
		}

		if (restoreType == ColorScheme.Light)
		{
			if (productiveLines <= 0)
				return new ExportSnippet(SourceRange.Invalid);
			return new ExportSnippet(erange.InclusiveStart, new SourceCoordinates(erange.InclusiveStart.Line + productiveLines - 1, int.MaxValue));
		}

		if (restoreType == ColorScheme.Custom)
		{
			if (nonProductiveLines <= 0)
				return new ExportSnippet(SourceRange.Invalid);
			return new ExportSnippet(new SourceCoordinates(erange.ExclusiveEnd.Line - nonProductiveLines + 1, 0), erange.ExclusiveEnd);
		}

		if (restoreType == ColorScheme.HighContrast)
			return new ExportSnippet(erange.InclusiveStart, new SourceCoordinates(erange.ExclusiveEnd.Line, int.MaxValue));
		return new ExportSnippet(SourceRange.Invalid);
	}
	public static readonly ExportSnippet Empty = new ExportSnippet(SourceRange.Invalid);
}
