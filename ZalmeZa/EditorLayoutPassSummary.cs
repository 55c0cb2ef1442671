/*
 * Bundles one layout pass's presented lines, a line count and an end flag, with hand-written value
 * equality, hashing, deconstruction and a record-style ToString. LineCount is stored as given and
 * is not derived from the array's length, and every field stays settable after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public struct EditorLayoutPassSummary : IEquatable<EditorLayoutPassSummary>
{
	private IEditorLine[] _PresentedLines;
	private int _LineCount;

	public EditorLayoutPassSummary(IEditorLine[] presentedLines, int lineCount, bool isAtEnd)
	{
		_PresentedLines = presentedLines;
		_LineCount = lineCount;
		_IsAtEnd = isAtEnd;
	}

	public IEditorLine[] PresentedLines { get => _PresentedLines; set => _PresentedLines = value; }
	public int LineCount { get => _LineCount; set => _LineCount = value; }

	private bool _IsAtEnd;
	public bool IsAtEnd { get => _IsAtEnd; set => _IsAtEnd = value; }

	/// <summary>
	/// Both are null when the array is null or empty, and neither takes part in equality or
	/// hashing.
	/// </summary>
	public IEditorLine FirstLine => _PresentedLines?.FirstOrDefault();
	public IEditorLine LastLine => _PresentedLines?.LastOrDefault();

	public override string ToString()
	{
		StringBuilder result = new StringBuilder();
		result.Append("EditorLayoutPassSummary");
		result.Append(" { ");
		// PrintMembers returns true, so a space always precedes the closing brace.
		if (PrintMembers(result))
			result.Append(' ');
		result.Append('}');
		return result.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		// Appending the array object writes its type name, not the individual lines.
		builder.Append("PresentedLines = "); builder.Append(PresentedLines); builder.Append(", LineCount = "); builder.Append(LineCount.ToString()); builder.Append(", IsAtEnd = "); builder.Append(IsAtEnd.ToString()); builder.Append(", FirstLine = "); builder.Append(FirstLine); builder.Append(", LastLine = "); builder.Append(LastLine);
		return true;
	}
	public static bool operator !=(EditorLayoutPassSummary left, EditorLayoutPassSummary right) => !(left == right);
	public static bool operator ==(EditorLayoutPassSummary left, EditorLayoutPassSummary right) => left.Equals(right);
	/// <summary>
	/// Combines the three stored fields by repeated multiply-and-add, and the array contributes its
	/// reference hash, matching Equals.
	/// </summary>
	public override int GetHashCode() => ((EqualityComparer<IEditorLine[]>.Default.GetHashCode(_PresentedLines) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_LineCount)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_IsAtEnd));
	public override bool Equals(object obj) => obj is EditorLayoutPassSummary && Equals((EditorLayoutPassSummary)obj);
	/// <summary>
	/// The array is compared by reference, so two summaries holding separate arrays of the same
	/// lines are unequal.
	/// </summary>
	public bool Equals(EditorLayoutPassSummary other) => EqualityComparer<IEditorLine[]>.Default.Equals(_PresentedLines, other._PresentedLines) && EqualityComparer<int>.Default.Equals(_LineCount, other._LineCount) && EqualityComparer<bool>.Default.Equals(_IsAtEnd, other._IsAtEnd);
	public void Deconstruct(out IEditorLine[] presentedLines, out int lineCount, out bool isAtEnd)
	{
		presentedLines = PresentedLines;
		lineCount = LineCount;
		isAtEnd = IsAtEnd;
	}
}
