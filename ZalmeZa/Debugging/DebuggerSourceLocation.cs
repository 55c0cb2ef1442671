/*
 * Pairs a document path with a one-based line number, can convert the path to canonical form, and
 * sorts first by full path and then by line.
 */
using System;
using ZalmeZa.Documents;

namespace ZalmeZa.Debugging
{
	/// <summary>A line in a source file, as reported by the debugger</summary>
	public struct DebuggerSourceLocation : IComparable<DebuggerSourceLocation>
	{
		public DocumentPath File;
		public int OneBasedLine;

		public bool IsValid { get { return File.IsValid; } }
		public int ZeroBasedLine { get { return OneBasedLine - 1; } }

		public override string ToString() { return string.Format("{0}:{1}", File, OneBasedLine); }

		public DebuggerSourceLocation(DocumentPath file, int oneBasedLine)
		{
			File = file;
			OneBasedLine = oneBasedLine;
		}

		public CanonicalDebugSourceLocation ToCanonicalLocation()
		{
			return new CanonicalDebugSourceLocation(CanonicalDocumentPath.Make(File), OneBasedLine);
		}

		public int CompareTo(DebuggerSourceLocation other)
		{
			// Case sensitivity comes from this instance's path alone, so with mixed paths the sign
			// can depend on which side calls.
			int result = string.Compare(File.FullPath, other.File.FullPath, File.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
			if (result != 0)
				return result;
			return OneBasedLine.CompareTo(other.OneBasedLine);
		}
	}
}
