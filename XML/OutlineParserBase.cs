/*
 * Provides the base for outline parsers, where subclasses supply a line tokenizer and
 * BuildOutline. ComputeSemanticOutline builds an outline immediately with version 0. CreateSession
 * returns a job that takes the document snapshot when it is created and builds the outline only
 * when Compute runs, wrapping the result so its folds can be exported. LineInfo and
 * PeekableEnumerator are helpers that subclasses such as JsonDriver use when turning text into
 * tokens.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Parsing.SemanticOutline;

public abstract class OutlineParserBase : CodeServicesDriverBase, ISemanticOutlineParser
{
	public readonly string languageHint;
	public readonly string displayName;
	private readonly string _DriverID;

	internal abstract LineTokenizerBase Tokenizer { get; }

	internal abstract OutlineResultBase BuildOutline(LocatedReference doc, int versionID, ICancellationFlag options, bool onOutlining = false);

	public string DriverID => _DriverID;

	protected OutlineParserBase(string languageHint, string displayName, string driverID)
	{
		this.languageHint = languageHint;
		this.displayName = displayName;
		_DriverID = driverID;
	}

	public IReconstructedSemanticOutline ComputeSemanticOutline(LocatedReference doc, ICancellationFlag options)
	{
		// Always builds with version 0 and onOutlining false.
		return BuildOutline(doc, 0, options, false);
	}

	public override IOutlineComputation<SemanticOutlineRequest.Result> CreateSession(SemanticOutlineRequest.Arguments request)
	{
		return new OutlineParseJob(this, request);
	}

	internal class LineInfo
	{
		public int LineNumber;
		public string LineText;

		public LineInfo(int lineNumber, string lineText)
		{
			LineNumber = lineNumber;
			LineText = lineText;
		}
	}

	private class OutlineParseResult : SemanticOutlineRequest.Result
	{
		private OutlineResultBase _Result;

		public OutlineParseResult(OutlineResultBase result)
		{
			_Result = result;
		}

		public IOutlineScope Scope => null;

		public IVersionedOutline Outline => _Result;

		public IndexableNameSet BuildNodes(IndexingContext request)
		{
			// Copies the folds that nodes registered while the outline was being built.
			return new IndexableNameSet { Elisions = _Result.GetElisions() };
		}
	}

	private class OutlineParseJob : IOutlineComputation<SemanticOutlineRequest.Result>
	{
		private QuoteSnapshotData _Document;
		private OutlineParserBase _Parser;
		private readonly SemanticOutlineRequest.OpenMode _Flags;

		public OutlineParseJob(OutlineParserBase parser, SemanticOutlineRequest.Arguments request)
		{
			// The snapshot is released at construction, so Compute works on the text as it was
			// when the job was created.
			_Document = ((ISourceQuoteSnapshotArgs)request).ReleaseQuoteSnapshot();
			_Parser = parser;
			_Flags = request.GetOpenMode();
		}

		public SemanticOutlineRequest.Result Compute(TaskControl context)
		{
			var doc = new LocatedReference(_Document.Text, _Document.Version);
			// onOutlining is true only when the request's open mode includes SynchronousParse.
			return new OutlineParseResult(_Parser.BuildOutline(doc, 0, context, (_Flags & SemanticOutlineRequest.OpenMode.SynchronousParse) != 0));
		}
	}

	public class PeekableEnumerator<T> : IDisposable
	{
		private IEnumerator<T> _Enumerator;

		/// <summary>
		/// Repeats the item most recently returned by TryNext, so a caller can re-examine a token
		/// it has already consumed. Check IsExhausted before reading it.
		/// </summary>
		public T Current => _Enumerator.Current;

		public bool IsExhausted { get; private set; }

		public PeekableEnumerator(IEnumerable<T> items)
		{
			_Enumerator = items.GetEnumerator();
		}

		/// <summary>
		/// Once MoveNext has reported the end, it is not called again, and every later call yields
		/// default(T) and false.
		/// </summary>
		public bool TryNext(out T item)
		{
			if (!IsExhausted)
				IsExhausted = !_Enumerator.MoveNext();

			if (!IsExhausted)
				item = _Enumerator.Current;
			else
				item = default(T);

			return !IsExhausted;
		}

		public void Dispose()
		{
			_Enumerator.Dispose();
		}
	}
}
