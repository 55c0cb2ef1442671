/*
 * Keeps a TextDocument and a parallel list of DocumentLine objects. Subclasses supply line text
 * through ReplaceLines, which cuts both from a given line, appends the new text, bumps a
 * generation counter and raises ViewChanged. Each DocumentLine tokenizes itself lazily through the
 * Editor; by default that is TokenizerHost, which styles a whole line by the severity in the
 * LineRecord that GetLineRecord returns. A follow-the-end flag is switched by scroll direction and
 * caret moves, and ReplaceLines reports ScrolledToEnd while it is set. SearchHighlighter and
 * ScrollBarSource feed search marks and subclass highlight blocks to the scrollbar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Tokenizer;

public abstract class EditorViewBase : TextViewBase, IEditorView2, ISession4, ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
	/// <summary>
	/// Holds one DocumentLine per generated line; each line's index is its position here.
	/// </summary>
	readonly LineList _Lines;
	readonly PageCache _PageCache;
	/// <summary>
	/// Incremented by each ReplaceLines call and exposed as ScrollBarSource.Generation.
	/// </summary>
	int _Generation;
	readonly SelectionPositions _Selection;
	readonly ScrollBarTags<ScrollBarTagType> _ScrollBarTags;
	int _LineOffset;
	readonly IEnumValueHandler<Capability> _UndoHistory;
	ILanguageService2 _Editor;
	/// <summary>
	/// The Presenter offset seen at the previous ApplyViewUpdate, used to tell the scroll
	/// direction.
	/// </summary>
	double _LastScrollPosition;
	IAttachableMessage _SelectedMessage;
	IFocusable _Scroll;
	readonly ITagSource _Decorations;
	public abstract LineRecord GetLineRecord(int line);
	public abstract IEnumerable<EnumRange<ScrollBarTagType>> GetHighlightBlocks2();
	public abstract int LocateNextMessage(NavigationDirection direction, int line);
	public abstract int LocateSpecificMessage(IAttachableMessage message);
	protected abstract void RebuildLines();
	readonly TextDocument _Document = new TextDocument(null);
	bool _IsFocused = true;
	/// <summary>
	/// While true, ReplaceLines invalidates the caret and adds ScrolledToEnd; starts true so a new
	/// view follows output.
	/// </summary>
	bool _FollowEnd = true;

	public EditorViewBase(ICommandSource source, IEnumValueHandler<Capability> undoHistory)
		: base(source != null ? ModelFactory.Create(source, null) : null)
	{
		_Lines = new LineList();
		_PageCache = new PageCache(_Lines, undoHistory, false);
		_PageCache.LinesRebuilt += OnLinesRebuilt;
		Editor = new TokenizerHost(this);
		_UndoHistory = undoHistory;
		// Takes Presenter, which is _PageCache, so the page cache must be built before this line.
		_Selection = new TrimmedEditor(Presenter, _Document, undoHistory);
		_Selection.Changed += OnSelectionChanged;
		_ScrollBarTags = _PageCache.ConvertEnum<ScrollBarTagType>(new ScrollBarSource(this));
		_Decorations = new SearchHighlighter(this);
	}

	public string DocumentText => _Document.Text;

	/// <summary>
	/// An unfocused view or an empty tokenizer result gives one untyped token over the whole text,
	/// which the splitter then splits against that text.
	/// </summary>
	LexToken[] TokenizeLine(ref IMatchableNode state, DocumentReference request)
	{
		ITokenizer tokenizer = Editor?.Tokenizer;
		if (!IsFocused)
			tokenizer = null;
		LexToken[] result = tokenizer?.TokenizeLine(request, ref state)?.ToArray();
		if (result == null || result.Length == 0)
			result = new[] { new LexToken(null, 0, request.Name.Length, request.Name) };

		return EditorDocument.TokenSplitter.Split(result, request.Name);
	}

	void NotifyChanged(OptionsEventArgs args = null)
	{
		// The positions are recomputed after a content change; a caret still invalid afterwards
		// goes to column 0 of the first line, or of no line when the list is empty.
		_Selection.Caret2.Invalidate();
		_Selection.SelectionStart.Invalidate();
		_Selection.SelectionEnd.Invalidate();

		if (!_Selection.Caret2.Visual.IsValid)
			_Selection.Caret2.Visual = new TextPosition(_Lines.FirstOrDefault(), null, 0);
		if (args == null)
			args = new OptionsEventArgs(AccessRights.ContentChanged);
		ViewChanged?.Invoke(this, args);
	}

	public IDebugSession Document => _Document;

	public ISelectionModel Editor2 => _Selection;

	public ScrollBarTags<ScrollBarTagType> ScrollBar => _ScrollBarTags;

	public bool IsFocused
	{
		get { return _IsFocused; }
		set
		{
			// Only a real change clears the cached token lists, because TokenizeLine's result
			// depends on focus.
			if (value == _IsFocused)
				return;
			_IsFocused = value;
			_Lines.ClearTokenCaches();
			Scroll?.Invalidate();
		}
	}

	public TextPosition Caret
	{
		get { return _Selection.Caret2.Visual; }
		set { _Selection.Caret2.Visual = value; }
	}

	public TextRange SelectionRange
	{
		get { return new TextRange(_Selection.SelectionStart.Visual, _Selection.SelectionEnd.Visual); }
		set
		{
			// Positions are reassigned only when the range really differs.
			if (value.Equals(SelectionRange))
				return;
			_Selection.SelectionStart.Visual = value.Start;
			_Selection.SelectionEnd.Visual = value.End;
		}
	}

	public IOutlineCursor Presenter => _PageCache;

	public int LineOffset
	{
		get { return _LineOffset; }
		private set { _LineOffset = value; }
	}

	public IEnumValueHandler<Capability> UndoHistory => _UndoHistory;

	public ILanguageService2 Editor
	{
		get { return _Editor; }
		set { _Editor = value; }
	}

	public event EventHandler<OptionsEventArgs> ViewChanged;

	public EditingParameters GetParameters()
	{
		return default(EditingParameters);
	}

	public Margins GetStyle()
	{
		return default(Margins);
	}

	/// <summary>
	/// Example: offset rising from 100 to 140 while the summary is at the end turns following on;
	/// falling from 140 to 90 while not at the end turns it off; an equal offset leaves it
	/// unchanged.
	/// </summary>
	public void ApplyViewUpdate(EditorLayoutPassSummary summary)
	{
		if (AutoScrollEnabled)
		{
			double position = Presenter.Position.Offset;
			if (position > _LastScrollPosition && summary.IsAtEnd)
				_FollowEnd = true;
			else if (position < _LastScrollPosition && !summary.IsAtEnd)
				_FollowEnd = false;
			_LastScrollPosition = position;
		}
	}

	public void OnLayoutChanged(Severity severity, int line)
	{
	}

	public LexToken ToScreenPoint(SourceCoordinates coordinates, ExpandMode mode = ExpandMode.Default)
	{
		return default(LexToken);
	}

	void OnSelectionChanged(object sender, ChangedEventArgs e)
	{
		// Every selection change is forwarded first; only caret changes of kind Binary also move
		// the page cache to the caret.
		ViewChanged?.Invoke(this, new OptionsEventArgs.OptionFlags(e.Reason));
		if (sender == _Selection.Caret2 && e.Kind == OutputKind.Binary)
			_PageCache.OnCoordinatesChanged(_Selection.Caret2.Logical);

		if (sender == _Selection.Caret2 && AutoScrollEnabled)
		{
			SourceCoordinates caret = _Selection.Caret2.Logical;
			if (caret.Valid && caret.Line < _Lines.Count - 1)
				_FollowEnd = false;
		}
	}

	/// <summary>
	/// Fixed to true, so every auto-follow branch runs.
	/// </summary>
	bool AutoScrollEnabled => true;

	public IAttachableMessage Selection
	{
		get { return _SelectedMessage; }
		set
		{
			_SelectedMessage = value;
			_Scroll?.Invalidate();
		}
	}

	public IFocusable Scroll
	{
		get { return _Scroll; }
		set
		{
			// Attaching a Scroll rebuilds lines so content produced before it is shown; assigning
			// null only clears the field.
			_Scroll = value;
			if (value != null)
				RebuildLines();
		}
	}

	protected void ReplaceLines(int firstLine, IEnumerable<string> newLines)
	{
		int lineCount = _Document.ThreadId;
		// The clamp keeps the edit's start on an existing line.
		if (firstLine >= lineCount)
			firstLine = lineCount - 1;
		_Lines.TruncateTo(firstLine);
		StringBuilder text = new StringBuilder();
		foreach (string line in newLines)
		{
			_Lines.AddLine(new DocumentLine(this, _Lines.Count));
			// AppendLine ends every line, the last included, with a line break.
			text.AppendLine(line);
		}

		string newText = text.ToString();
		var end = new SourceCoordinates(lineCount - 1, _Document.GetFrame(lineCount - 1).Length);
		var range = new SourceRange(new SourceCoordinates(firstLine, 0), end);
		_Document.ResolveRange(null, new[] { new TextEdit(range, newText, LineBreakHandling.MatchStartLine) });
		var flags = AccessRights.ContentChanged;
		if (AutoScrollEnabled && _FollowEnd)
		{
			_Selection.Caret2.Invalidate();
			flags |= AccessRights.ScrolledToEnd;
		}
		// The bump lets ScrollBarSource consumers see that the content changed.
		_Generation++;
		ViewChanged?.Invoke(this, new OptionsEventArgs.SimpleFlagsEventArgs(flags));
	}

	public LineRecord GetLine(int line)
	{
		// A line that TryGetLine does not return yields a default LineRecord.
		return _Lines.TryGetLine(line)?.Record ?? default(LineRecord);
	}

	public void Render(IAttachableMessage message)
	{
		Selection = message;
		int line = LocateSpecificMessage(message);
		// A negative result means the message has no line, so the caret stays but focus is still
		// requested.
		if (line >= 0)
			Editor2.Extend(new SourceCoordinates(line, 0), ContextFlags.Selection);
		Scroll?.RequestFocus();
	}

	public bool HandleKey(NavigationDirection direction)
	{
		int line = LocateNextMessage(direction, Editor2.Caret.Line);
		// No next message leaves the caret where it is and reports false.
		if (line < 0)
			return false;
		Editor2.Extend(new SourceCoordinates(line, 0), ContextFlags.Selection);
		return true;
	}

	public ITagSource Decorations => _Decorations;

	public void ScrollToEnd()
	{
		_FollowEnd = true;
		// ThreadId is one past the last line index used by ReplaceLines.
		Editor2.Extend(new SourceCoordinates(Document.ThreadId, 0), ContextFlags.Selection);
	}

	void OnLinesRebuilt(object sender, OptionsEventArgs e)
	{
		NotifyChanged(e);
	}

	class TrimmedEditor : SelectionPositions
	{
		public TrimmedEditor(IOutlineCursor presenter, IDebugSession document, IEnumValueHandler<Capability> undoHistory)
			: base(presenter, document, undoHistory)
		{
		}

		public override SourceRange GetSelection()
		{
			int lineCount = document.ThreadId;
			if (lineCount < 2)
				return SourceRange.Invalid;
			int lastLine = lineCount - 2;
			int length = document.GetFrame(lastLine).Length;
			return new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(lastLine, length));
		}
	}

	/// <summary>
	/// Hands the owner's generation counter and its subclass highlight blocks to the scrollbar
	/// tags.
	/// </summary>
	class ScrollBarSource : ITaggerSource<ScrollBarTagType>, IHighlightSource<ScrollBarTagType>
	{
		readonly EditorViewBase _Owner;

		public ScrollBarSource(EditorViewBase owner)
		{
			_Owner = owner;
		}

		public int Generation => _Owner._Generation;

		public IEnumerable<EnumRange<ScrollBarTagType>> GetHighlightBlocks()
		{
			return _Owner.GetHighlightBlocks2();
		}
	}

	/// <summary>
	/// Count2 holds this line's index; Record is fetched from the owner on each access. GetElements
	/// caches the token segments until ClearTokenCache drops them.
	/// </summary>
	class DocumentLine : PageCache.SourceLine
	{
		readonly EditorViewBase _Owner;
		List<IIndexedNode> _Elements;

		public LineRecord Record => _Owner.GetLineRecord(Count2);

		public DocumentLine(EditorViewBase owner, int index)
		{
			_Owner = owner;
			Count2 = index;
		}

		public override IList<IIndexedNode> GetElements()
		{
			if (_Elements == null)
			{
				// With TokenizerHost as Editor the template is null, so the fallback request below
				// is used.
				DocumentReference request = _Owner.Editor?.CreateTokenizationRequestTemplate();
				if (request == null)
					request = new DocumentReference(null, -1, null, null, LoadOptions2.None, default(DocumentPath));
				// State starts empty for each line, so no lexer state carries over from the line
				// before.
				IMatchableNode state = null;
				request.Name = Record.Content.Text;
				request.Position = Count2;
				LexToken[] tokens = _Owner.TokenizeLine(ref state, request);
				var builder = new EditorDocument.SegmentBuilder(_Owner, this, 4);
				_Elements = new List<IIndexedNode>();
				foreach (LexToken token in tokens)
					_Elements.Add(builder.CreateSegment(token.Type, token.GetText(Record.Content.Text)));
			}
			return _Elements;
		}

		public override string ToString()
		{
			return Record.Content.Text;
		}

		internal void ClearTokenCache()
		{
			_Elements = null;
		}
	}

	/// <summary>
	/// Serves the lines to PageCache by index and by enumeration, in document order.
	/// </summary>
	class LineList : IEventSource, IResultList, IEnumerable<PageCache.SourceLine>
	{
		readonly List<DocumentLine> _Lines = new List<DocumentLine>();

		public PageCache.SourceLine this[int index] => _Lines[index];

		public int Count => _Lines.Count;

		public event EventHandler<ItemsChangedEventArgs> LineInserted;
		public event EventHandler<TextChangeEventArgs> LineRemoved;

		public IEnumerator<PageCache.SourceLine> GetEnumerator()
		{
			foreach (DocumentLine line in _Lines)
				yield return line;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal void AddLine(DocumentLine line)
		{
			_Lines.Add(line);
		}

		internal DocumentLine TryGetLine(int index)
		{
			return DataExtensions.TryGet<DocumentLine>(_Lines, index);
		}

		internal void TruncateTo(int count)
		{
			// A count at or above the current size leaves the list unchanged.
			if (count < _Lines.Count)
				_Lines.RemoveRange(count, _Lines.Count - count);
		}

		internal void ClearTokenCaches()
		{
			foreach (DocumentLine line in _Lines)
				line.ClearTokenCache();
		}
	}

	/// <summary>
	/// Styles a whole line by its record. Checks run in order: Warning, Error, Success, Outgoing,
	/// then a Command or CommandLine severity. Any other line yields no tokens, so TokenizeLine
	/// falls back to one untyped token.
	/// </summary>
	class TokenizerHost : ILanguageService2, ITokenizer
	{
		readonly EditorViewBase _Owner;
		readonly IPresentable _ErrorStyle;
		readonly IPresentable _WarningStyle;
		readonly IPresentable _CommandLineStyle;
		readonly IPresentable _SuccessStyle;
		readonly IPresentable _OutgoingLineStyle;

		public void HandleClickWithModifiers(KeyCommandEventArgs e)
		{
		}

		public TokenizerHost(EditorViewBase owner)
		{
			_Owner = owner;
			_ErrorStyle = ColorMapping.Wrap(StatusTokenType.Error);
			_WarningStyle = ColorMapping.Wrap(StatusTokenType.Warning);
			_CommandLineStyle = ColorMapping.Wrap(StatusTokenType.CommandLine);
			_SuccessStyle = ColorMapping.Wrap(StatusTokenType.Success);
			_OutgoingLineStyle = ColorMapping.Wrap(StatusTokenType.OutgoingLine);
		}

		public ITokenizer Tokenizer => this;

		public DocumentReference CreateTokenizationRequestTemplate()
		{
			return null;
		}

		public SourceRange GetWordExtents(SourceCoordinates coordinates, CustomKind kind)
		{
			return SourceRange.Invalid;
		}

		public StringOrValue<EditingHandler> HandleSmartIndentation(SourceCoordinates oldCaretPosition, string insertedText, EditingParameters editingParams)
		{
			return default(StringOrValue<EditingHandler>);
		}

		public IEnumerable<LexToken> TokenizeLine(DocumentReference request, ref IMatchableNode state)
		{
			List<LexToken> result = new List<LexToken>();
			DocumentLine line = _Owner._Lines.TryGetLine(request.Position);
			if (line.Record.Content.Severity == LogLineKind.Warning)
				result.Add(new LexToken(_WarningStyle, 0, request.Name.Length, request.Name));
			else if (line.Record.Content.Severity == LogLineKind.Error)
				result.Add(new LexToken(_ErrorStyle, 0, request.Name.Length, request.Name));
			else if (line.Record.Content.Severity == LogLineKind.Success)
				result.Add(new LexToken(_SuccessStyle, 0, request.Name.Length, request.Name));
			else if (line.Record.Content.Severity == LogLineKind.Outgoing)
				result.Add(new LexToken(_OutgoingLineStyle, 0, request.Name.Length, request.Name));
			else if (line.Record.Command != null || line.Record.Content.Severity == LogLineKind.CommandLine)
				result.Add(new LexToken(_CommandLineStyle, 0, request.Name.Length, request.Name));
			return result.ToArray();
		}
	}

	/// <summary>
	/// Remembers the last search text and case mode. FindMatch drops the cached match lines and
	/// bumps Generation. GetHighlightBlocks rescans all lines once per search, and TryGetMatches
	/// finds matches within one line.
	/// </summary>
	class SearchHighlighter : ITagSource, ITaggerSource<ScrollBarTagType>, IHighlightSource<ScrollBarTagType>
	{
		EditorViewBase _Owner;
		string _SearchText;
		bool _IgnoreCase;
		List<int> _MatchingLines;
		int _Generation;

		public SearchHighlighter(EditorViewBase owner)
		{
			_Owner = owner;
		}

		public ITaggerSource<ScrollBarTagType> Tagger => this;

		public int Generation
		{
			get { return _Generation; }
			private set { _Generation = value; }
		}

		public event EventHandler SearchCompleted;

		public IEnumerable<EnumRange<ScrollBarTagType>> GetHighlightBlocks()
		{
			if (string.IsNullOrEmpty(_SearchText))
				return null;
			if (_MatchingLines == null)
			{
				_MatchingLines = new List<int>();
				int lineCount = _Owner.Document.ThreadId;
				StringComparison comparison = _IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
				for (int line = 0; line < lineCount; line++)
				{
					string text = _Owner.Document.GetFrame(line).Text;
					if (text != null && text.IndexOf(_SearchText, comparison) != -1)
						_MatchingLines.Add(line);
				}
			}
			// Each matching line becomes a one-line SearchMatch range.
			return _MatchingLines.Select(line => new EnumRange<ScrollBarTagType>(ScrollBarTagType.SearchMatch, line, 1));
		}

		/// <summary>
		/// Searches from the line after the caret (before it when backward) and wraps at the ends,
		/// stopping on reaching the caret line again. Example: 5 lines, caret on 3, forward: 4,
		/// then 0, 1, 2. Backward from 0: 4, 3, 2, 1.
		/// </summary>
		public bool FindMatch(string text, bool backward, bool ignoreCase = true)
		{
			try
			{
				_SearchText = text;
				_IgnoreCase = ignoreCase;
				_MatchingLines = null;
				Generation++;
				// Empty text still clears the old marks, through the reset above.
				if (string.IsNullOrEmpty(text))
					return false;

				int startLine = _Owner.Editor2.Caret.Line;
				if (startLine < 0)
					startLine = 0;
				int step = backward ? -1 : 1;
				int limit = backward ? -1 : _Owner.Document.ThreadId;
				int line = startLine + step;
				while (line != startLine)
				{
					if (line == limit)
					{
						line = backward ? _Owner.Document.ThreadId - 1 : 0;
						if (line == startLine)
							break;
					}
					int column = _Owner.Document.GetFrame(line).Text.IndexOf(text, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
					if (column != -1)
					{
						_Owner.Editor2.Extend(new SourceCoordinates(line, column), ContextFlags.Selection);
						// The caret moves to the match first, then the selection covers exactly
						// the matched text.
						_Owner.Editor2.Selection = SourceRange.MakeSingleLine(line, column, column + text.Length);
						return true;
					}
					line += step;
				}
				return false;
			}
			finally
			{
				// Raised on every exit, including empty text, no match and exceptions.
				SearchCompleted?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool TryGetMatches(int line, out SearchResults.Match[] matches)
		{
			if (string.IsNullOrEmpty(_SearchText))
			{
				matches = null;
				return false;
			}
			string text = _Owner.Document.GetFrame(line).Text;
			if (string.IsNullOrEmpty(text))
			{
				matches = null;
				return false;
			}
			List<SearchResults.Match> results = new List<SearchResults.Match>();
			StringComparison comparison = _IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			int start = 0;
			// Resuming past each match keeps matches from overlapping. Example: "aa" in "aaaa"
			// matches at 0 and 2 only.
			while ((start = text.IndexOf(_SearchText, start, comparison)) != -1)
			{
				results.Add(new SearchResults.Match(start, _SearchText.Length, 0));
				start += _SearchText.Length;
			}

			if (results.Count == 0)
			{
				matches = null;
				return false;
			}
			matches = results.ToArray();
			return true;
		}
	}

	/// <summary>
	/// Makes the pane's own command node below the host's: commands and queries go to the host's
	/// node; the owner is the one given, if any.
	/// </summary>
	static class ModelFactory
	{
		public static ICommandSource Create(ICommandSource parent, ISystematicHolder owner)
		{
			return new ChildCommandSource(parent, owner);
		}

		/// <summary>
		/// Every member forwards to the wrapped source except Owner; Parent returns that source
		/// itself.
		/// </summary>
		class ChildCommandSource : ICommandSource
		{
			readonly ICommandSource _Parent;

			public ChildCommandSource(ICommandSource parent, ISystematicHolder owner)
			{
				_Parent = parent;
				Owner = owner;
			}

			public ISystematicHolder Owner { get; }

			public ICommandContext Source => _Parent.Source;

			public ILogContext Parent => _Parent;

			public LogSeverity Level => _Parent.Level;

			public ICommandHost Properties => _Parent.Properties;

			public IAttachable Run(string command, ICommandHost host = null) => _Parent.Run(command, host);

			public IScopedLogContext Query(string command, ICommandHost host = null) => _Parent.Query(command, host);
		}
	}
}
