/*
 * Keeps line snapshots of open, saved editor documents keyed by canonical path, and hands out
 * editable ranges that follow later edits. Providers registered with SetTracked supply the paths
 * to monitor, but the set only exists after RefreshMonitoredPaths runs. From then on, monitored
 * documents that are already open or later opened are cached. Each CachedBuffer copies the
 * editor's lines when it is created, records each range change in order, and maps ranges taken
 * earlier through the changes made after them. A save or close disposes the buffer and may recache
 * the monitored document from its saved text. CreateTextSource serves contents from memory only
 * for paths that have no cached buffer.
 */
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;

public class TextEditorCache
{
	protected readonly IDocumentCollection documents;
	readonly ILogger2 _logger;
	/// <summary>
	/// Null until RefreshMonitoredPaths first runs, so until then IsMonitored is false and opening
	/// a document caches nothing.
	/// </summary>
	HashSet<CanonicalDocumentPath> _monitoredFiles;
	protected readonly Dictionary<CanonicalDocumentPath, CachedBuffer> cachedBuffers = new Dictionary<CanonicalDocumentPath, CachedBuffer>();
	HashSet<IProjectSources> _providers = new HashSet<IProjectSources>();

	public TextEditorCache(IDocumentCollection documentCollection, ILogger2 logger)
	{
		documents = documentCollection;
		// Documents opened before this handler is attached are picked up only by
		// RefreshMonitoredPaths.
		documents.DocumentOpened += (s, e) =>
			{
				if (IsMonitored(CanonicalDocumentPath.Make(e.Document.FullPath)))
				{
					var editor = e.Document.GetTextEditor();
					if (editor != null)
						CacheEditor(editor);
				}
			};

		_logger = logger;
	}

	protected bool IsMonitored(CanonicalDocumentPath path)
	{
		return _monitoredFiles?.Contains(path) ?? false;
	}

	void OnEditorClosed(CachedBuffer doc, IQueryHost ed)
	{
		// Disposing first unhooks the buffer's events, so the stale buffer stops recording edits
		// before its entry is removed.
		doc.Dispose();										
		cachedBuffers.Remove(doc.DocumentPath);

		// Saves also arrive here. A monitored document then gets a fresh buffer whose lines
		// reflect the saved text and whose edit list starts empty.
		if (ed != null && ed.InitialNotificationsSent && IsMonitored(doc.DocumentPath))
			CacheEditor(ed);
	}

	protected void CacheEditor(IQueryHost editor)
	{
		// Unsaved documents get no buffer; GetOrCreateBuffer likewise refuses them. An existing
		// entry at the same path is replaced.
		if (!editor.Document.IsUnsaved)
		{
			var path = CanonicalDocumentPath.Make(editor.Document.FullPath);
			cachedBuffers[path] = new CachedBuffer(this, path, editor);
		}
	}
	
	public IDocumentView GetOrCreateBuffer(ZalmeZa.Documents.DocumentPath path, Func<IQueryHost> getEditor)
	{
		CachedBuffer cachedDocument;
		var canonicalPath = CanonicalDocumentPath.Make(path);
		// The lookup tries the requested path first and then the editor's own path, since the two
		// may canonicalize differently. The editor is fetched only when the first lookup misses.
		if (cachedBuffers.TryGetValue(canonicalPath, out cachedDocument))
			return cachedDocument;
		var ed = getEditor();
		if (cachedBuffers.TryGetValue(CanonicalDocumentPath.Make(ed.Document.FullPath), out cachedDocument))
			return cachedDocument;

		if (ed.Document.IsUnsaved)
		{
			_logger?.Write(string.Format("{0} ({1}) is dirty. {2} files are being monitorred; match={3}", path, ed.Document.FullPath, _monitoredFiles?.Count, IsMonitored(canonicalPath)), PrintFlags.None);
			// No buffer is created, so callers must be ready for this exception whenever the
			// editor has unsaved changes.
			throw new UnsavedChangesException(path.FullPath);
		}
		// The new buffer is stored under the requested canonical path, even if the editor's path
		// canonicalizes differently.
		return cachedBuffers[canonicalPath] = new CachedBuffer(this, canonicalPath, ed);
	}

	public void SetTracked(IProjectSources provider, bool add)
	{
		if (add)
			_providers.Add(provider);
		else
			_providers.Remove(provider);
	}

	public void RefreshMonitoredPaths()
	{
		// The set is rebuilt from scratch from all tracked providers. Buffers whose paths drop out
		// of it stay in cachedBuffers.
		_monitoredFiles = _providers.SelectMany(p => p.Paths.EnsureNotNull()).ToHashSet2(null);

		foreach (var doc in documents.AllDocuments)
		{
			var canonicalPath = CanonicalDocumentPath.Make(doc.FullPath);
			// Documents that already have a buffer are skipped, so their edit lists and handed-out
			// ranges stay valid.
			if (IsMonitored(canonicalPath) && !cachedBuffers.ContainsKey(canonicalPath))
			{
				var notifier = doc.GetTextEditor();
				if(notifier != null)
					CacheEditor(notifier);
			}
		}
	}

	public IFileEntry2 CreateTextSource(DocumentPath documentPath, Func<String> getContents, Func<bool> getFileExists)
	{
		// Null means either a buffer already serves this path or getContents returned null.
		if (cachedBuffers.ContainsKey(CanonicalDocumentPath.Make(documentPath)))
			return null;
		var contents = getContents();
		if (contents == null)
			return null;
		return new InMemoryDocument(documentPath, contents, getFileExists);
	}

	/// <summary>
	/// Holds one editor's lines as they were at creation, plus an ordered list of every range
	/// change since then. Version counts those changes. Ranges handed out are mapped through the
	/// list to find where they are now.
	/// </summary>
	protected class CachedBuffer : IDocumentView, IDisposable
	{
		IQueryHost _editor;
		bool _disposed;
		int _version;
		readonly TextEditorCache _owner;
		readonly Dictionary<object, object> _properties = new Dictionary<object, object>();
		LinkedList<EditRecord> _edits = new LinkedList<EditRecord>();

		public CachedBuffer(TextEditorCache owner, CanonicalDocumentPath path, IQueryHost editor)
		{
			_owner = owner;
			DocumentPath = path;
			_editor = editor;
			// Lines is filled once here and never updated; later reads of current text go to the
			// editor.
			int lineCount = _editor.LineCount;
			Lines = new string[lineCount];
			for (int i = 0; i < lineCount; i++)
			{
				int length = _editor.GetLineLength(i);
				Lines[i] = _editor.GetText(SourceRange.MakeSingleLine(i, 0, length));
			}
			// These subscriptions are undone in Dispose. Save and Close both reach the owner,
			// which disposes this buffer.
			_editor.RangeChanged += OnTextChanged;
			_editor.Document.Saved += OnSavedOrClosed;
			_editor.Document.Closed += OnSavedOrClosed;
		}

		void OnSavedOrClosed(IEditorDocument document, EventArgs e)
		{
			_owner.OnEditorClosed(this, _editor);
		}

		void OnTextChanged(RangeMapping mapping)
		{
			SourceCoordinates start = mapping.Start;
			SourceCoordinates end = mapping.End;
			SourceCoordinates target = mapping.Target;
			// The record is filled positionally: mapping.Start goes to ChangeEnd, mapping.End goes
			// to ChangeStart, and mapping.Target goes to NewEnd. MapRange reads the fields in that
			// layout.
			_edits.AddLast(new EditRecord(start, end, target));
			_version++;
		}

		public string[] Lines { get; private set; }

		public Dictionary<object, object> Properties
		{
			get { return _properties; }
		}

		public void Dispose()
		{
			_editor.Document.Saved -= OnSavedOrClosed;
			_editor.Document.Closed -= OnSavedOrClosed;
			_editor.RangeChanged -= OnTextChanged;
			_disposed = true;
		}

		public bool ContainsRange(SourceRange range)
		{
			try
			{
				// MapRange throws EditRejectedException when some edit touches the range in a way
				// it cannot follow, and that is reported here as false.
				MapRange(range, null);
				return true;
			}
			catch (EditRejectedException)
			{
				return false;
			}
		}

		string[] GetRangeLines(SourceRange range)
		{
			if (_disposed)
				throw new ObjectDisposedException(DocumentPath.ToString() + " has been closed");
			// The text is split on '\n' and a trailing '\r' is trimmed from each piece, so CRLF
			// and LF text give the same lines.
			return _editor.GetText(range).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
		}

		void ReplaceRange(SourceRange range, string[] lines)
		{
			if (_disposed)
				throw new ObjectDisposedException(DocumentPath.ToString() + " has been closed");
			int oldVersion = _version;
			_editor.ApplyEdit(new TextEdit(range, string.Join("\n", lines), LineBreakHandling.MatchStartLine));
			// ApplyEdit must raise RangeChanged synchronously; otherwise the edit list would miss
			// this change and later remapping would be wrong.
			if (_version <= oldVersion)
				throw new Exception("The underlying document does not report change events properly. Automatic editing is not possible.");
		}

		int LineCount
		{
			get { return _editor.LineCount; }
		}

		public bool IsReadOnly
		{
			// A buffer becomes read-only only through Dispose.
			get { return _disposed; }
		}

		public int Version
		{
			get { return _version; }
		}

		public CanonicalDocumentPath DocumentPath { get; private set; }

		int GetLineLength(int line)
		{
			return _editor.GetLineLength(line);
		}

		public void SetLines(string[] lines)
		{
			int lineCount = LineCount;
			// The text is inserted after the last character of the last line, so the existing text
			// is kept and the new lines are appended. For example, {"a","b"} adds "a\nb\n". The
			// editor must have at least one line.
			int lastLineLength = GetLineLength(lineCount - 1);
			string text = string.Join("\n", lines) + "\n";
			int oldVersion = _version;
			SourceRange range = SourceRange.Make(lineCount - 1, lastLineLength, lineCount - 1, lastLineLength);
			_editor.ApplyEdit(new TextEdit(range, text, LineBreakHandling.MatchStartLine));
			if (_version <= oldVersion)
				throw new Exception("The underlying document does not report change events properly. Automatic editing is not possible.");
		}

		/// <summary>
		/// Edits after the anchor are applied in order; with a null anchor, every recorded edit is
		/// applied. No recorded edits leaves the range unchanged.
		/// </summary>
		SourceRange MapRange(SourceRange range, LinkedListNode<EditRecord> after)
		{
			LinkedListNode<EditRecord> first;
			if (after != null)
				first = after.Next;
			else
				first = _edits.First;

			if (first == null)
				return range;

			SourceRange result = range;
			for (var node = first; node != null; node = node.Next)
			{
				// An edit whose ChangeEnd lies at or beyond the range's end does not move the
				// range.
				if (node.Value.ChangeEnd >= result.ExclusiveEnd)
					continue;

				// An edit at or before the start shifts the start to NewEnd plus the start's
				// offset from ChangeStart. SameDeltaNewStart keeps the range's extent.
				if (node.Value.ChangeStart <= result.InclusiveStart)
				{
					SourceCoordinates newStart = node.Value.NewEnd + (result.InclusiveStart - node.Value.ChangeStart);
					result = result.SameDeltaNewStart(newStart);
				}
				else if (node.Value.ChangeEnd >= result.InclusiveStart && node.Value.ChangeStart <= result.ExclusiveEnd)
				{
					// An edit that overlaps from inside moves only the end, to NewEnd plus the
					// end's offset from ChangeStart. Any other overlap is rejected.
					CoordinateDelta delta = result.ExclusiveEnd - node.Value.ChangeStart;
					result = new SourceRange(result.InclusiveStart, node.Value.NewEnd + delta);
				}
				else
					throw new EditRejectedException();
			}
			return result;
		}

		public IKeyCollection GetSpan(SourceRange range)
		{
			if (_disposed)
				throw new ObjectDisposedException(DocumentPath.ToString() + " has been closed");
			if (!ContainsRange(range))
				throw new EditRejectedException();
			return new EditableRange(this, range, null);
		}

		public IKeyCollection InsertLines(SourceCoordinates position, string[] lines, InsertMode mode)
		{
			// Empty input is refused because the returned range must cover at least one line.
			if (lines.Length == 0)
				throw new Exception("Cannot create an empty editable range");
			// A negative or int.MaxValue offset means end of line, measured on the creation-time
			// Lines rather than the current text.
			if (position.CharOffset < 0 || position.CharOffset == int.MaxValue)
				position.CharOffset = Lines[position.Line].Length;

			// The position is in creation-time coordinates and is mapped through all edits before
			// inserting.
			SourceCoordinates mapped = MapRange(SourceRange.MakeEmpty(position), null).InclusiveStart;
			SourceRange range;
			if (mode == InsertMode.After)
			{
				lines = lines.PrependSlow("").ToArray();
				ReplaceRange(SourceRange.MakeEmpty(mapped), lines);
				int firstLine = mapped.Line + 1;
				int lastLine = firstLine + lines.Length - 2;
				int lastLineLength = GetLineLength(lastLine);
				range = new SourceRange(new SourceCoordinates(firstLine, 0), new SourceCoordinates(lastLine, lastLineLength));
			}
			else
			{
				lines = lines.AppendSlow("").ToArray();
				// A position one past the last line first gets a line break added after the last
				// line so that the target line exists. That helper edit is dropped from the list
				// when it was recorded as an empty change at that point.
				if (mapped.Line == LineCount)
				{
					SourceCoordinates end = new SourceCoordinates(mapped.Line - 1, GetLineLength(mapped.Line - 1));
					ReplaceRange(SourceRange.MakeEmpty(end), new string[] { "", "" });
					if (_edits.Last.Value.ChangeEnd == end && _edits.Last.Value.ChangeStart == end)
						_edits.RemoveLast();
				}
				ReplaceRange(SourceRange.MakeEmpty(mapped), lines);
				int firstLine = mapped.Line;
				int lastLine = firstLine + lines.Length - 2;
				int lastLineLength = GetLineLength(lastLine);
				range = new SourceRange(new SourceCoordinates(firstLine, 0), new SourceCoordinates(lastLine, lastLineLength));
			}
			// The anchor is the insertion's own record, so the range is mapped only through edits
			// made after it.
			return new EditableRange(this, range, _edits.Last);
		}

		/// <summary>
		/// Coordinates of one RangeMapping; OnTextChanged decides which mapping field lands in
		/// which slot.
		/// </summary>
		struct EditRecord
		{
			public SourceCoordinates ChangeEnd;
			public SourceCoordinates ChangeStart;
			public SourceCoordinates NewEnd;

			public EditRecord(SourceCoordinates changeEnd, SourceCoordinates changeStart, SourceCoordinates newEnd)
			{
				ChangeEnd = changeEnd;
				ChangeStart = changeStart;
				NewEnd = newEnd;
			}

			public override string ToString()
			{
				return ChangeEnd.ShortForm + ", [" + ChangeStart.ShortForm + " -> " + NewEnd.ShortForm + "]";
			}
		}

		class EditRejectedException : Exception
		{
			public EditRejectedException() : base("The modifications to the source file prevent further automatic edits. Please save all open files.")
			{}
		}

		/// <summary>
		/// Handle on a block of lines, stored in coordinates valid just after the anchor edit and
		/// remapped on each access.
		/// </summary>
		class EditableRange : IKeyCollection
		{
			protected readonly CachedBuffer owner;
			bool _erased;
			readonly LinkedListNode<EditRecord> _anchor;
			readonly SourceRange _originalRange;

			public int Count
			{
				// This is the current start line of the range, not a count of lines.
				get { return GetCurrentRange().InclusiveStart.Line; }
			}

			public IDocumentView Options
			{
				get { return owner; }
			}

			public EditableRange(CachedBuffer buffer, SourceRange range, LinkedListNode<EditRecord> anchor)
			{
				_anchor = anchor;
				_originalRange = range;
				owner = buffer;
			}

			/// <summary>
			/// Erases the range and may widen it over following blank text. Trailing text runs from
			/// the range end to column 0 of a line at most two lines further down. If the rest of
			/// the end line is blank, the break after it is removed too. With the flag set and the
			/// next line also blank, both are removed. Next to the last line, the range grows to
			/// the start of the last line when the trailing text is blank.
			/// </summary>
			public void SetFlag(bool removeTwoBlankLines)
			{
				SourceRange range = GetCurrentRange();
				int lineCount = owner._editor.LineCount;
				int endLine = range.ExclusiveEnd.Line;
				if (endLine < lineCount - 1)
				{
					int nextLine = Math.Min(endLine + 2, lineCount - 1);
					string trailingText;
					try
					{
						trailingText = owner._editor.GetText(SourceRange.Make(range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset, nextLine, 0));
					}
					catch
					{
						// A failed read leaves the range as it is rather than aborting the erase.
						trailingText = null;
					}

					if (trailingText != null)
					{
						if (endLine == lineCount - 2)
						{
							if (trailingText.Trim() == "")
								range = new SourceRange(range.InclusiveStart, new SourceCoordinates(lineCount - 1, 0));
						}
						else
						{
							string[] trailingLines = trailingText.Split('\n').Select(l => l.Trim()).ToArray();
							if (removeTwoBlankLines && trailingLines.Length >= 2 && trailingLines[0].Trim() == "" && trailingLines[1].Trim() == "")
								range = new SourceRange(range.InclusiveStart, new SourceCoordinates(endLine + 2, 0));
							else if (trailingLines[0].Trim() == "")
								range = new SourceRange(range.InclusiveStart, new SourceCoordinates(endLine + 1, 0));
						}
					}
				}
				owner.ReplaceRange(range, new string[0]);
				// After erasing, GetKeys returns no lines and Assign throws.
				_erased = true;
			}

			SourceRange GetCurrentRange()
			{
				return owner.MapRange(_originalRange, _anchor);
			}

			public string[] GetKeys()
			{
				if (_erased)
					return new string[0];
				return owner.GetRangeLines(GetCurrentRange());
			}

			public void Assign(string[] lines)
			{
				if (_erased)
					throw new Exception("Cannot replace contents of a block that has been erased");
				owner.ReplaceRange(GetCurrentRange(), lines);
			}

			public override string ToString()
			{
				SourceRange current = GetCurrentRange();
				// The original range is shown alone when no later edit moved it; otherwise both
				// ranges are shown.
				if (current.Equals(_originalRange))
					return string.Format("({0})", _originalRange);
				return string.Format("({0} => {1})", _originalRange, current);
			}
		}
	}

	/// <summary>
	/// Read-only file entry built from a string. State is re-evaluated on each read: Solution while
	/// the callback reports that the file exists, Document otherwise.
	/// </summary>
	class InMemoryDocument : IFileEntry2
	{
		readonly Func<bool> _fileExists;
		readonly DocumentPath _path;
		readonly string[] _lines;

		public InMemoryDocument(DocumentPath path, string contents, Func<bool> fileExists)
		{
			_path = path;
			_fileExists = fileExists;
			// Splits on '\n' and trims '\r' so that CRLF contents give the same lines as LF.
			_lines = contents.Split('\n');
			for (int i = 0; i < Lines.Length; i++)
				Lines[i] = Lines[i].TrimEnd('\r');
		}

		public DocumentPath Path
		{
			get { return _path; }
		}

		public string[] Lines
		{
			get { return _lines; }
		}

		public SearchScope State
		{
			get
			{
				if (_fileExists())
					return SearchScope.Solution;
				return SearchScope.Document;
			}
		}
	}
}
