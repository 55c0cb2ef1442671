/*
 * Document state behind a disassembly view: it keeps the caret, the selection, the active task
 * status and an empty flag. Changes to the caret or selection raise ViewChanged and then
 * Refreshed. Loading and copying selected lines are handed to the DisassemblyView built in the
 * constructor. The caret is placed on the first loaded line once, through the dispatcher, and
 * NotifyChanged(true) arms that placement again. Task status updates also go through the
 * dispatcher.
 */
using System;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

public class DisassemblyDocument : DocumentBase, IStoreSession, ISessionBase, ISystematicHolder, IDisposable, IEditorSource
{
	private readonly DisassemblyView _view;
	private readonly IAsyncTaskSource _host;
	private readonly TaskDispatcher _dispatcher;
	/// <summary>
	/// True until ApplyInitialSelection has placed the caret on a loaded first line;
	/// NotifyChanged(true) sets it back so the next load places the caret again.
	/// </summary>
	private bool _isFirstSourceUpdate;
	private TextPosition _caret;
	private TextRange _selection;
	private int _lineOffset;
	private readonly IEnumValueHandler<Capability> _undoHistory;
	private ILanguageService2 _editor;
	private StatusMessage _activeTaskStatus;

	public IAsyncTaskSource Host { get { return _host; } }

	private bool _isEmpty = true;

	public DisassemblyDocument(IAttachable owner, IAsyncTaskSource host, MemoryLocationRequest request, TaskDispatcher dispatcher, IEnumValueHandler<Capability> undoHistory) : base(owner)
	{
		_dispatcher = dispatcher;
		_isFirstSourceUpdate = true;
		_view = new DisassemblyView(this, host, dispatcher);
		_undoHistory = undoHistory;
		_host = host;
	}

	public void UpdateView(MemoryLocationRequest request, bool force)
	{
		_view.Reload(request, force);
	}

	public event EventHandler SelectionChanged;

	public TextPosition Caret
	{
		get { return _caret; }
		set
		{
			// Assigning a position that SameAs reports equal raises no events.
			if (value.SameAs(_caret))
				return;
			_caret = value;
			NotifyViewChanged(false);
			// Only the Caret setter raises SelectionChanged; assigning SelectionRange does not.
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public TextRange SelectionRange
	{
		get { return _selection; }
		set
		{
			// Unlike Caret there is no equality check, so every assignment raises ViewChanged and
			// Refreshed.
			_selection = value;
			NotifyViewChanged(false);
		}
	}

	public DisassemblyView.InstructionInfo CurrentPresentation
	{
		get { return DisassemblyView.GetInstructionInfo(_caret.Line); }
	}

	private void NotifyViewChanged(bool fullRefresh = false)
	{
		// ViewChanged is always raised before Refreshed, both here and in NotifyChanged.
		ViewChanged?.Invoke(this, new OptionsEventArgs.OptionFlags(fullRefresh, true));
		Refreshed?.Invoke(this, EventArgs.Empty);
	}

	public IOutlineCursor Presenter { get { return _view; } }

	public int LineOffset
	{
		get { return _lineOffset; }
		private set { _lineOffset = value; }
	}

	public IEnumValueHandler<Capability> UndoHistory { get { return _undoHistory; } }

	public ILanguageService2 Editor
	{
		get { return _editor; }
		set { _editor = value; }
	}

	public event EventHandler<OptionsEventArgs> ViewChanged;
	public event EventHandler Refreshed;

	public EditingParameters GetParameters() { return default(EditingParameters); }

	public Margins GetStyle() { return default(Margins); }

	public void ApplyViewUpdate(EditorLayoutPassSummary summary)
	{
		_view.HandleLoadRequest(summary);
	}

	public void OnLayoutChanged(Severity severity, int line)
	{
	}

	public LexToken ToScreenPoint(SourceCoordinates coords, ExpandMode mode = ExpandMode.None)
	{
		return default(LexToken);
	}

	internal void NotifyChanged(bool resetSelection = false)
	{
		if (resetSelection)
			_isFirstSourceUpdate = true;
		// Unlike NotifyViewChanged, the event args here are built from AccessRights.All.
		AccessRights rights = AccessRights.All;
		ViewChanged?.Invoke(this, new OptionsEventArgs(rights));
		Refreshed?.Invoke(this, EventArgs.Empty);
	}

	internal void ApplyInitialSelection(IEditorLine[] lines)
	{
		if (_isFirstSourceUpdate)
		{
			IEditorLine firstItem = lines != null ? lines.FirstOrDefault() : null;
			// If the lines are null or empty, or the first line is not loaded yet, the flag stays
			// true and a later call tries again.
			if (firstItem != null && DisassemblyView.HasLoadedLine(firstItem))
			{
				// The flag is cleared before dispatching, so calls that arrive before the
				// dispatched action runs do not queue a second caret placement.
				_isFirstSourceUpdate = false;
				_dispatcher.InvokeOrDispatch(() =>
				{
					// Writes the field directly instead of using the Caret setter, so
					// SelectionChanged is not raised; a full refresh is requested instead.
					_caret = new TextPosition(firstItem, null, 0);
					NotifyViewChanged(true);
				}, ViewMode.Default);
			}
		}
	}

	public StatusMessage ActiveTaskStatus
	{
		get { return _activeTaskStatus; }
		private set
		{
			// Compares by reference, so only a different StatusMessage instance raises
			// PropertyChanged.
			if (ReferenceEquals(_activeTaskStatus, value))
				return;
			_activeTaskStatus = value;
			OnPropertyChanged("ActiveTaskStatus");
		}
	}

	public bool IsEmpty
	{
		get { return _isEmpty; }
		private set
		{
			if (_isEmpty == value)
				return;
			_isEmpty = value;
			OnPropertyChanged("IsEmpty");
		}
	}

	internal void ScheduleTaskStatus(StatusMessage status)
	{
		// The setter runs through the dispatcher, so PropertyChanged for ActiveTaskStatus is
		// raised there rather than in the caller.
		_dispatcher.InvokeOrDispatch(() => ActiveTaskStatus = status, ViewMode.Default);
	}

	internal void SetEmptyState(bool isEmpty)
	{
		IsEmpty = isEmpty;
	}

	public void CopyToClipboard(IClipboard clipboard)
	{
		_view.CopySelectedLines(_selection, clipboard);
	}

	public event Action<TokenPair> TokensPublished;

	internal void PublishTokens(TokenPair tokens)
	{
		TokensPublished?.Invoke(tokens);
	}
}
