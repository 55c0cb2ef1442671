/*
 * Extends SuggestionFilter with an owned text cursor that is disposed along with the filter.
 * TryFastComplete reads the filter text at a location and computes matches against a clone of the
 * cursor's text. When exactly one valid best match exists and the word ends at the original
 * position, it hands that match to the callback at once. Exceptions are logged and reported as
 * false. Stop or disposal makes IsCancelled true.
 */
using System;

public class FastCompletionFilter : SuggestionFilter
{
	public readonly ITextCursor textSource;
	bool stopped;

	public FastCompletionFilter(CompletionSet source, ITextCursor cursor) : base(source)
	{
		textSource = cursor;
	}

	public override void Dispose()
	{
		base.Dispose();
		textSource.Dispose();
	}

    public bool TryFastComplete(ITextEditor editor, ZalmeZa.Editor.Coordinates.SourceCoordinates loc2, bool alwaysShowIfEndOfWord, FastCompletionCallback show)
	{
		try
		{
			var symbolName = DocumentExtensions.GetCompletionFilter(editor, loc2, out var range, out var endsAtOriginalPosition, Logger);
			Logger.Write(string.Format("Initial filter for ({0}): '{1}' ({2} characters)", range, symbolName, symbolName?.Length), PrintFlags.None);
			var filterResult = ComputeFilter();
			var result = filterResult.List;
			if (result.IsUnique && alwaysShowIfEndOfWord && endsAtOriginalPosition)
				if (result.BestMatch.IsValid)
					return show(symbolName, result.BestMatch.Index, range);
			// IsNewFilter is true when the kind flags are set but results came back under options
			// without them; the kind flags are then cleared.
			if (filterResult.IsNewFilter)
				Options.FilterFlags = 0;
		}
		catch (Exception ex)
		{
			Logger.ReportError(ex, "while trying to perform fast completion", LineFlags.Default);
		}
		return false;
	}

	public FilterResult ComputeFilter()
	{
		return ComputeFilter(textSource.Clone().Text);
	}

	public void Stop()
	{
		stopped = true;
	}

	public bool IsCancelled { get { return IsDisposed || stopped; } }

	public delegate bool FastCompletionCallback(string mn, int pg0, ZalmeZa.Editor.Coordinates.SourceRange dcu);
}
