/*
 * Holds a file-and-line location for the statement that defines a target. StatementReference wraps
 * that location with a single-use flag, and ValidateEditable checks both before an edit is
 * allowed.
 */
using ZalmeZa.CodeModel;
using System;
using System.Linq;

namespace ZalmeZa.CodeModel
{
	public struct TargetBacktraceEntry
	{
		public string RawFilePath;
		public int LineNumber;
		public string StatementName;

		/// <summary>
		/// Converts the 1-based LineNumber to zero-based and clamps it, so 1 and 0 both give 0.
		/// </summary>
		public int ZeroBasedLineNumber => Math.Max(0, LineNumber - 1);

		public override string ToString()
		{
			return $"{RawFilePath}:{LineNumber}";
		}

		public StatementReference ToStatementReference()
		{
			// IsSingleUse is left false, so ValidateEditable on this reference throws unless the
			// caller sets it.
			return new StatementReference { BacktraceEntry = this };
		}
	}
}

public struct StatementReference
{
	public TargetBacktraceEntry BacktraceEntry;
	public bool IsSingleUse;

	/// <summary>
	/// A default struct has a null path and so counts as undefined.
	/// </summary>
	public bool IsDefined => BacktraceEntry.RawFilePath != null;

	/// <summary>
	/// The undefined check comes first, so a missing definition is reported before a shared one.
	/// </summary>
	public void ValidateEditable()
	{
		if (!IsDefined)
			throw new Exception("Could not locate the definition of the selected target");
		if (!IsSingleUse)
			throw new SharedStatementException(BacktraceEntry);
	}

	public override string ToString()
	{
		return BacktraceEntry.StatementName;
	}
}

public class SharedStatementException : Exception
{
	public SharedStatementException(TargetBacktraceEntry statement)
		: base(
			$"The {statement.StatementName} statement used to define the current target is also used by other targets and cannot be edited automatically.\r\nConsider defining a project-specific property schema to support editing custom target macros.")
	{
	}
}
