/*
 * Pairs a source range with the diff item it came from. Changed stays null until WithChanged
 * copies the patch with a new range.
 */
using System;
using ZalmeZa.Editor.Coordinates;

internal struct SemanticPatch
{
	public readonly SourceRange Range;
	public readonly ISelectionState Source;
	public bool? Changed;

	public SemanticPatch(SourceRange range, ISelectionState source)
	{
		Range = range;
		Source = source;
		Changed = null;
	}

	public SemanticPatch WithChanged(SourceRange range, bool changed)
	{
		return new SemanticPatch(range, Source) { Changed = changed };
	}

	public override string ToString()
	{
		return Range.ToString();
	}
}
