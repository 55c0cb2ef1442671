using System;

/// <summary>
/// A request for the outline of one document: the arguments the editor hands to a parser's
/// computation, and the result it gets back.
/// </summary>
public static class SemanticOutlineRequest
{
	[Flags]
	public enum OpenMode
	{
		None = 0,
		SynchronousParse = 1,
	}

	/// <summary>
	/// The editor's arguments also carry the document text through ISourceQuoteSnapshotArgs.
	/// </summary>
	public abstract class Arguments
	{
		public abstract OpenMode GetOpenMode();
	}

	public interface Result
	{
		IOutlineScope Scope { get; }
		IVersionedOutline Outline { get; }
		IndexableNameSet BuildNodes(IndexingContext context);
	}
}

public interface ISourceQuoteSnapshotArgs
{
	/// <summary>
	/// Hands the document text over to the computation.
	/// </summary>
	QuoteSnapshotData ReleaseQuoteSnapshot();
}

public class QuoteSnapshotData
{
	public readonly string Text;
	public readonly int Version;

	public QuoteSnapshotData(string text, int version)
	{
		Text = text;
		Version = version;
	}
}

/// <summary>
/// Lets the editor cancel a running outline computation.
/// </summary>
public class TaskControl : ICancellationFlag
{
	public bool IsCancelled { get; set; }
}

public interface IOutlineScope
{
}

/// <summary>
/// An outline that a computation gives back to the editor.
/// </summary>
public interface IVersionedOutline
{
}

public class IndexingContext
{
}

/// <summary>
/// What the editor takes from a computed outline: the names for the symbol index and the folds.
/// </summary>
public class IndexableNameSet
{
	public IndexableName[] Names;
	public ElisionInfo[] Elisions;
}
