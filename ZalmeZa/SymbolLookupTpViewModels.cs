/*
 * Defines plain value carriers for an editor view: diagnostics, condition entries that convert to
 * fold regions, a source file whose display name comes from its path, and a serialized bundle of
 * these with source text and hints. DiagnosticEntry defines its own equality, and WithRange
 * returns an altered copy while leaving the original untouched.
 */
using System;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public struct DiagnosticEntry
{
	public DocumentPath Document;
	public SourceRange Range;
	public uint ErrorCode;
	public int Ordinal;
	public string Message;
	public Priority Kind;
	public bool IsSuppressed;
	public object Tag;

	public override string ToString()
	{
		return Message;
	}

	public bool HasMessage { get { return Message != null; } }

	/// <summary>
	/// Hashes Kind and Range, plus Document and Message when present. Equals additionally compares
	/// Ordinal and ErrorCode, while IsSuppressed and Tag take part in neither.
	/// </summary>
	public override int GetHashCode()
	{
		int hash = Kind.GetHashCode();
		if (Document.IsValid)
			hash ^= Document.GetHashCode();
		if (Message != null)
			hash ^= Message.GetHashCode();
		hash ^= Range.GetHashCode();
		return hash;
	}

	public override bool Equals(object obj)
	{
		if (!(obj is DiagnosticEntry))
			return false;
		DiagnosticEntry other = (DiagnosticEntry)obj;
		if (other.Document != Document)
			return false;
		if (other.Message != Message)
			return false;
		if (other.Kind != Kind)
			return false;
		if (!other.Range.Equals(Range))
			return false;
		if (!other.Ordinal.Equals(Ordinal))
			return false;
		if (!other.ErrorCode.Equals(ErrorCode))
			return false;
		return true;
	}

	public DiagnosticEntry WithRange(SourceRange range)
	{
		DiagnosticEntry copy = this;
		copy.Range = range;
		return copy;
	}
}

public struct ConditionEntry
{
	public SourceRange Range;
	public string Expression;
	public string Caption;
	public SourceOrigin Origin;
	public bool IsEnabled;
	public bool IsTemporary;

	/// <summary>
	/// An invalid or empty range makes the entry unusable.
	/// </summary>
	public bool IsUsable { get { return Range.IsValid && !Range.IsEmpty; } }

	public TokenSnapshot.FoldRegion ToEntry()
	{
		// Caption, Origin and IsEnabled are not carried into the fold region.
		return new TokenSnapshot.FoldRegion(Range, Expression, IsTemporary);
	}

	public override string ToString()
	{
		return string.Format("{0} = {1}", Range, Expression);
	}
}

public struct SourceFileInfo
{
	public string FilePath;
	public SourceRange Range;
	public string DisplayName;

	public SourceFileInfo(string filePath, SourceRange range = default(SourceRange), string displayName = null)
	{
		FilePath = filePath;
		Range = range;
		try
		{
			// A path "/src/main.c" gives "main.c". If Path.GetFileName throws on the path, the
			// name falls back to "???".
			DisplayName = displayName ?? System.IO.Path.GetFileName(filePath);
		}
		catch
		{
			DisplayName = "???";
		}
	}
}

public class SerializedState
{
	public bool IsDirty;
	public DiagnosticEntry[] Errors;
	public string Source;
	public TextMarker[] Hints;
	public ConditionEntry[] Conditions;
}
