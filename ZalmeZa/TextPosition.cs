/*
 * A text point made of a line, an optional anchor node and an offset, and it is valid only when it
 * has a line.
 */
using System;

public struct TextPosition
{
	public readonly IEditorLine Line;
	public readonly IIndexedNode Anchor;
	public readonly int Offset;
	public bool IsValid => (Line != null);

	public override string ToString()
	{
		if (Line == null)
			return "(invalid)";

		if (Anchor != null)
			return $"line {Line.Text}: [{Anchor}] + {Offset}";
		return "(start of line " + Line.Text + ")";
	}

	public TextPosition(IEditorLine line, IIndexedNode anchor, int charOffset)
	{
		Line = line;
		Anchor = anchor;
		// An offset of int.MaxValue or below zero falls back to the anchor's Index, or 0 without
		// an anchor, so anchor Index 5 with offset -1 stores 5.
		if (charOffset == int.MaxValue || charOffset < 0)
			Offset = (anchor != null) ? anchor.Index : 0;
		else
			Offset = charOffset;
	}

	/// <summary>
	/// Line and Anchor are interfaces, so == compares references.
	/// </summary>
	public bool SameAs(TextPosition other) => Line == other.Line && Anchor == other.Anchor && Offset == other.Offset;
	public TextPosition WithLine(IEditorLine newLine) => new TextPosition(newLine, Anchor, Offset);
}
