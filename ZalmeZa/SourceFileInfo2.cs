/*
 * Holds a document path with its highlight fragments and source ranges.
 */
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public class SourceFileInfo2
{
	public DocumentPath Path;
	public	HighlightRange[] Fragments;
	public	SourceRange[] Ranges;
}
