/*
 * Adapts a disassembly document and its outline cursor to the text-editor command interfaces.
 * Caret movement and selection come from CaretNavigator, which is built on the same view and
 * document. Copying is the only editing command that does anything: it asks the document to copy
 * its current selection to the clipboard passed in at construction. Typing, deleting, pasting, tab
 * handling, word selection and scrolling are empty handlers, and both undo members return null.
 */
using Dravidor.ObjectSystem;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

namespace ZalmeZa.Editor.Disassembly
{
	public class DiasssemblyViewCommandTarget : TextDocumentCommands.IEditableDocument, ISystematicCommandTarget
	{
		readonly IStoreSession _Document;
		readonly IOutlineCursor _View;
		SelectionCommands _Selection;

		public DiasssemblyViewCommandTarget(IStoreSession doc, IOutlineCursor view, IClipboard clipboard)
		{
			this._Document = doc;
			this._View = view;
			// SelectionCommands must be built after _Document and _View are assigned, because its
			// base constructor reads both fields from this target.
			_Selection = new SelectionCommands(this);
			View = new DocumentViewCommands(this);
			Editing = new EditingCommands(this, clipboard);
		}
		public IRuleChecker EditFilter { get; set; }

		/// <summary>
		/// Write-only; the page size is passed on to the selection commands, which use it for page
		/// up and down.
		/// </summary>
		public int PageUpDownAmount { set { _Selection.PageSize = value; } }

		/// <summary>
		/// Undo and CreateUndoStateReference both return null, so this target provides no undo
		/// support.
		/// </summary>
		public TextDocumentCommands.IUndoManager Undo { get { return null; } }
		public TextDocumentCommands.ISelectionCommands Selection { get { return _Selection; } }
		public TextDocumentCommands.IDocumentViewCommands View { get; private set; }
		public TextDocumentCommands.IEditingCommands Editing { get; private set; }

		public IUndoStateReference CreateUndoStateReference() { return null; }

		class SelectionCommands : CaretNavigator,
			TextDocumentCommands.ISelectionCommands, ISystematicCommandTarget
		{
			private readonly DiasssemblyViewCommandTarget _Target;

			public SelectionCommands(DiasssemblyViewCommandTarget target) : base(target._View, target._Document) { _Target = target; }
			/// <summary>
			/// Word selection commands do nothing here; caret navigation is inherited from
			/// CaretNavigator.
			/// </summary>
			public void SelectCurrentWord(ICommandExecutor executor) { }

			public void SelectCurrentWordEx(ICommandExecutor executor, TextPosition position, bool moveInsertionPoint) { }
		}

		class DocumentViewCommands : TextDocumentCommands.IDocumentViewCommands, ISystematicCommandTarget
		{
			private readonly DiasssemblyViewCommandTarget _Target;

			public DocumentViewCommands(DiasssemblyViewCommandTarget target) { _Target = target; }

			public void ScrollLines(ICommandExecutor executor, int linearOffset) { }
		}

		class EditingCommands : TextDocumentCommands.IEditingCommands, ISystematicCommandTarget
		{
			private readonly DiasssemblyViewCommandTarget _Target;
			readonly IClipboard _Clipboard;

			public EditingCommands(DiasssemblyViewCommandTarget target, IClipboard clipboard)
			{
				_Target = target;
				_Clipboard = clipboard;
			}

			/// <summary>
			/// Overwrite mode is always reported off, and ToggleOverwriteMode does not change it.
			/// </summary>
			public bool IsOverwriteMode { get { return false; } }
			public void DeleteText(ICommandExecutor executor, bool backspace) { }

			public void ProcessTypedText(ICommandExecutor executor, string text) { }

			public void CopyToClipboard(ICommandExecutor executor, bool moveInsertionPoint)
			{
				// Copies whatever selection the document holds, and ignores moveInsertionPoint.
				_Target._Document.CopyToClipboard(_Clipboard);
			}

			public void PasteFromClipboard(ICommandExecutor executor)
			{

			}

			public void DuplicateText(ICommandExecutor executor) { }

			public void SelectAll(ICommandExecutor executor) { }

			public void ToggleOverwriteMode(ICommandExecutor executor) { }

			public void HandleTab(ICommandExecutor executor, bool shiftState) { }
		}
	}
}
