/*
 * Keeps a private text document, shown through an EditorDocument, and raises StateChanged only
 * when IsActive actually flips between holding text and being cleared. Commit first ends any
 * earlier notifier subscription, then either adds a newline separator (append mode) or clears the
 * document. With a notifier it turns caret tracking on and subscribes, so each notification is
 * dispatched through the TaskDispatcher and appended to the document. Without a notifier it writes
 * the given symbol directly and moves the caret to the start. UpdateView has an empty body, so its
 * calls do nothing.
 */
using ZalmeZa.Editor.Coordinates;
using System;

public class CompletionSession
{
	private readonly TaskDispatcher dispatcher;
	private readonly bool appendMode;
	public readonly EditorDocument Editor;
	private bool isActive;

	public event EventHandler StateChanged;
	public bool IsActive
	{
		get
		{
			return isActive;
		}
		private set
		{
			if (isActive != value)
			{
				isActive = value;
				// The guard above means listeners hear only real transitions, not repeated sets to
				// the same value.
				this.StateChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	private TextDocument document = new TextDocument(null);

	public CompletionSession(ISystematicHolder holder, TaskDispatcher taskDispatcher, bool append = false)
	{
		dispatcher = taskDispatcher;
		appendMode = append;
		Editor = new EditorDocument(holder, document, false, null, null);
	}

	private void UpdateView()
	{
	}

	private void AppendText(ChangeNotifier notifier, string symbol)
	{
		// A single-line range at int.MaxValue for line and offsets serves here as the
		// end-of-document position, so text is appended rather than replacing anything.
		document.ResolveRange(null, new TextEdit[] { new TextEdit(SourceRange.MakeSingleLine(int.MaxValue, int.MaxValue, int.MaxValue), symbol, LineBreakHandling.KeepTextBreaks) });
		UpdateView();
		IsActive = true;
	}

	System.IDisposable sourceSubscription;
	public void Commit(ChangeNotifier notifier, string symbol)
	{
		// The old subscription is released first so notifications from a previous notifier stop
		// feeding this document once a new commit starts.
		DisposeHelper.Dispose(ref sourceSubscription);
		UpdateView();

		if (appendMode)
		{
			// In append mode a newline separator is added only when something will follow it,
			// either a non-empty symbol or a notifier.
			if (!string.IsNullOrEmpty(symbol) || notifier != null)
				document.ResolveRange(null, new TextEdit[] { new TextEdit(SourceRange.MakeSingleLine(int.MaxValue, int.MaxValue, int.MaxValue), "\n", LineBreakHandling.KeepTextBreaks) });
		}
		else
			document.ResolveRange(null, new TextEdit[] { TextEdit.ReplaceAll("", LineBreakHandling.KeepTextBreaks) });
		// IsActive becomes true again only when text is written, either below or when a
		// notification arrives through AppendText.
		IsActive = false;
		if (notifier != null)
		{
			Editor.CaretTrackingEnabled = true;
			sourceSubscription = new SourceSubscription(this, notifier);
		}
		else
		{
			Editor.CaretTrackingEnabled = false;
			if (!string.IsNullOrEmpty(symbol))
			{
				if (appendMode)
					document.ResolveRange(null, new TextEdit[] { new TextEdit(SourceRange.MakeSingleLine(int.MaxValue, int.MaxValue, int.MaxValue), symbol, LineBreakHandling.KeepTextBreaks) });
				else
					document.ResolveRange(null, new TextEdit[] { TextEdit.ReplaceAll(symbol, LineBreakHandling.KeepTextBreaks) });
				IsActive = true;
			}
			// The caret goes back to the start after a direct write or a clear.
			Editor.Editor2.Caret = new SourceCoordinates(0, 0);
			UpdateView();
		}
	}

	public void InsertText(string text = "")
	{
		document.ResolveRange(null, new TextEdit[] { TextEdit.ReplaceAll(text, LineBreakHandling.KeepTextBreaks) });
	}

	class SourceSubscription : IDisposable
	{
		readonly CompletionSession parent;

		IDisposable subscription;

		public SourceSubscription(CompletionSession p, ChangeNotifier notifier)
		{
			parent = p;
			// Each notification is routed through the dispatcher; the queued callback re-checks
			// this object's subscription field so that it does not append after Dispose has been
			// called.
			subscription = notifier.Subscribe((source, text) =>
			{
				p.dispatcher.InvokeOrDispatch(() => { if (subscription != null) p.AppendText(source, text); }, ViewMode.Default);
			});
		}

		public void Dispose()
		{
			DisposeHelper.Dispose(ref subscription);
		}
	}
}
