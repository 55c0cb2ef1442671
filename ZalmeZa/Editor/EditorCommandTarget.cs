/*
 * Routes editing, selection, undo and view commands for one document: the constructor builds an
 * UndoManager, a StructuredDocumentWalker that serves as the selection commands, and a nested
 * EditingCommandsHandler from parts of the given session. The handler turns typing, deletion,
 * clipboard, duplication and tab commands into TextEdit objects built from the current selection
 * or caret. Most of these edits pass through DoApplyEdit, which honors the read-only flag and the
 * optional EditFilter before handing them to the document. HandleTab checks the filter itself and
 * applies its edits directly. The read-only flag is set on this target, the handler and the undo
 * manager in one step.
 */
using ZalmeZa.Editor.Auxiliary;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using static ZalmeZa.Editor.TextDocumentCommands;

namespace ZalmeZa.Editor
{
	public class EditorCommandTarget : IEditableDocument, Dravidor.ObjectSystem.ISystematicCommandTarget
	{
		StructuredDocumentWalker _Walker;
		EditingCommandsHandler _Editing;
		UndoManager _Undo;
		bool _IsReadOnly;
		public EditorCommandTarget(ISession4 document, IOutlineCursor colorProvider, IDocumentViewCommands view, IClipboard clipboard, IPrompt errorReporter)
		{
			_Undo = new UndoManager(document.Document, document.UndoHistory, errorReporter);
			_Walker = new StructuredDocumentWalker(document, colorProvider);
			View = view;
			_Editing = new EditingCommandsHandler(document.Document, document.Editor2, clipboard, document);
		}
		public IRuleChecker EditFilter { get => _Editing.EditFilter; set { _Editing.EditFilter = value; } }
		public IUndoStateReference CreateUndoStateReference() => _Undo.CreateCurrentStateReference();
		public bool IsReadOnly
		{
			get => _IsReadOnly;
			set
			{
				var editing = _Editing;
				// One chained assignment keeps the undo manager, the editing handler and this
				// object on the same read-only value.
				_Undo.IsReadOnly = editing.IsReadOnly = _IsReadOnly = value;
			}
		}
		public ISelectionCommands Selection => _Walker;
		public IDocumentViewCommands View { get; }
		/// <summary>
		/// Write-only; the value goes straight to the walker as its page size.
		/// </summary>
		public int PageUpDownAmount { set { _Walker.PageSize = value; } }
		public IEditingCommands Editing => _Editing;
		public IUndoManager Undo => _Undo;
		public bool IsSelectionModifierActive(Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers modifiers) => KeyboardHandler.IsShiftPressed(modifiers);

		class EditingCommandsHandler : IEditingCommands, Dravidor.ObjectSystem.ISystematicCommandTarget
		{
			IDebugSession _Document;
			readonly ISelectionModel _Selection;
			readonly IClipboard _Clipboard;
			readonly IEditorSource _EditingParametersContainer;
			public bool IsOverwriteMode { get; set; }
			public IRuleChecker EditFilter { get; set; }
			/// <summary>
			/// Used as the edit reason when a caller passes none.
			/// </summary>
			IEditRequestor _Requestor = TypedTextRequestor.Default;

			public EditingCommandsHandler(IDebugSession document, ISelectionModel selection, IClipboard clipboard, IEditorSource editingParametersContainer)
			{
				_Document = document;
				_Selection = selection;
				_Clipboard = clipboard;
				_EditingParametersContainer = editingParametersContainer;
			}

			internal bool IsReadOnly;

			/// <summary>
			/// Returns SourceCoordinates.Invalid without touching the document when blocked;
			/// otherwise returns what ResolveRange reports, which DuplicateText uses as the end of
			/// the inserted text.
			/// </summary>
			SourceCoordinates DoApplyEdit(TextEdit edit, IEditRequestor reason = null)
			{
				// A null filter or a null check result counts as approval; only an explicit false
				// blocks the edit.
				if (IsReadOnly || EditFilter?.Check(reason, new[] { edit }) == false)
					return SourceCoordinates.Invalid;
				return _Document.ResolveRange(reason ?? _Requestor, new[] { edit });
			}
			public void ProcessTypedText(ICommandExecutor ctx, string text)
			{
				if (IsReadOnly || !_Selection.HasSelection())
					return;
				StringOrValue<EditingHandler> indentation = default(StringOrValue<EditingHandler>);
				// For a line break, smart indentation is asked first. With no answer, the new line
				// copies the leading whitespace of the text before the caret. An answer with Text
				// replaces the typed break entirely.
				if (StringHelpers.IsLineBreak(text))
				{
					var thisLine = _Selection.Caret;
					if (thisLine.Valid)
					{
						indentation = _EditingParametersContainer.Editor?.HandleSmartIndentation(thisLine, text, _EditingParametersContainer.GetParameters()) ?? default(StringOrValue<EditingHandler>);
						if (indentation.Value == null && indentation.Text == null)
						{
							var prefix = _Document.GetFrame(thisLine.Line).Text;
							// A caret at or past the line end keeps the whole line as the prefix;
							// e.g. caret 6 in "    foo()" gives prefix "    fo" and four spaces of
							// indent.
							if (thisLine.CharOffset >= 0 && thisLine.CharOffset < prefix.Length)
								prefix = prefix.Substring(0, thisLine.CharOffset);
							text += LineTokenizer.GetLeadingWhitespace(prefix);
						}
						else if (indentation.Text != null)
							text = indentation.Text;
					}
				}

				var reason = new TypedTextRequestor(text);
				// When the indenter returned a delegate, the edit and the delegate call run inside
				// the object returned by Attach, which is disposed afterwards; otherwise the using
				// statement gets null and does nothing.
				using (indentation.Value != null ? _Document?.Attach(null, null, false) : null)
				{
					if (_Selection.Selection.IsValid)
						DoApplyEdit(new TextEdit(_Selection.Selection, text, LineBreakHandling.MatchStartLine), reason);
					else
					{
						// Overwrite mode replaces the one character after the caret; at or past
						// the line end, or with null line text, it falls back to insertion.
						if (IsOverwriteMode)
						{
							var line = _Document.GetFrame(_Selection.Caret.Line).Text;
							int cur = _Selection.Caret.CharOffset;
							if (cur < line?.Length)
							{
								DoApplyEdit(new TextEdit(_Selection.Caret.ToRange(1), text, LineBreakHandling.MatchStartLine), reason);
								return;
							}
						}
						DoApplyEdit(new TextEdit(SourceRange.MakeEmpty(_Selection.Caret), text, LineBreakHandling.MatchStartLine), reason);
					}

					var getAdditionalIndentStyle = indentation.Value;
					// Runs after the break has been inserted, so the caret line passed in is the
					// new line.
					if (getAdditionalIndentStyle != null)
						getAdditionalIndentStyle.Invoke(_Selection.Caret.Line, _EditingParametersContainer.GetParameters());
				}
			}

			public void DeleteText(ICommandExecutor ctx, bool backwards)
			{
				if (IsReadOnly || !_Selection.HasSelection())
					return;

				// A selection is deleted whole, whichever direction was asked.
				if (_Selection.Selection.IsValid)
				{
					DoApplyEdit(new TextEdit(_Selection.Selection, "", LineBreakHandling.MatchStartLine));
					return;
				}
				var tp = _Selection.Caret;
				if(backwards)
				{
					if (tp.CharOffset > 0)
						DoApplyEdit(new TextEdit(tp.ToRange(-1), "", LineBreakHandling.MatchStartLine));
					else if (tp.Line > 0)
						DoApplyEdit(new TextEdit(new SourceRange(new SourceCoordinates(tp.Line - 1, int.MaxValue), tp), "", LineBreakHandling.MatchStartLine));
				}
				else
				{
					int? len = _Document.GetFrame(tp.Line).Length;
					if (len == null)
						return;

					// At or past the line end, forward delete removes the line break up to column
					// 0 of the next line, but only when GetFrame reports text there.
					if (tp.CharOffset < len.Value)
						DoApplyEdit(new TextEdit(tp.ToRange(1), "", LineBreakHandling.MatchStartLine));
					else if (_Document.GetFrame(tp.Line + 1).HasText)
						DoApplyEdit(new TextEdit(new SourceRange(tp, new SourceCoordinates(tp.Line + 1, 0)), "", LineBreakHandling.MatchStartLine));
				}
			}

			/// <summary>
			/// Without a valid selection, the range is the caret's whole line and hadSelection is
			/// false.
			/// </summary>
			private SourceRange GetEffectiveCopyRange(out bool hadSelection)
			{
				var rg = _Selection.Selection.OrderAscending();
				hadSelection = rg.IsValid;
				if (!rg.IsValid)
				{
					int l = _Selection.Caret.Line;
					// Below line ThreadId - 1, the range runs to column 0 of the next line so the
					// break is included; otherwise it stops at the line's Length.
					if (l < _Document.ThreadId - 1)
						rg = new SourceRange(new SourceCoordinates(l, 0), new SourceCoordinates(l + 1, 0));
					else
						rg = new SourceRange(new SourceCoordinates(l, 0), new SourceCoordinates(l, _Document.GetFrame(l).Length));
				}
				return rg;
			}

			public void CopyToClipboard(ICommandExecutor ctx, bool cut)
			{
				var rg = GetEffectiveCopyRange(out var hadSelection);
				_Clipboard.Text = _Document.GetTextInRange(rg);
				// The copy happens unconditionally; cut also deletes the range, which is the whole
				// caret line when nothing was selected.
				if(cut && !IsReadOnly && _Selection.HasSelection())
					DoApplyEdit(new TextEdit(rg, "", LineBreakHandling.MatchStartLine));
			}

			public void PasteFromClipboard(ICommandExecutor ctx)
			{
				if (IsReadOnly || !_Selection.HasSelection())
					return;
				string text = _Clipboard.Text;
				if (string.IsNullOrEmpty(text))
					return;

				if (_Selection.Selection.IsValid)
				{
					// Pasted text is marked with LineBreakHandling.KeepTextBreaks, while typed text and deletions
					// use MatchStartLine.
					DoApplyEdit(new TextEdit(_Selection.Selection, text, LineBreakHandling.KeepTextBreaks));
				}
				else
					DoApplyEdit(new TextEdit(SourceRange.MakeEmpty(_Selection.Caret), text, LineBreakHandling.KeepTextBreaks));
			}

			public void DuplicateText(ICommandExecutor ctx)
			{
				if (IsReadOnly || !_Selection.HasSelection())
					return;

				SourceRange rg = GetEffectiveCopyRange(out bool hadSelection);
				SourceCoordinates pos = _Selection.Caret;

				string text = _Document.GetTextInRange(rg);
				// Duplicating the line at ThreadId - 1 copies no trailing break, so one is
				// prefixed that matches the previous line's CRLF or LF ending; e.g. "x" becomes
				// "\r\nx".
				if (!hadSelection && pos.Line == _Document.ThreadId - 1)
				{
					int prevLine = Math.Max(0, pos.Line - 1);
					string newLine = _Document.GetFrame(prevLine).EndsWithCr ? "\r\n" : "\n";
					text = newLine + text;
				}
				// The copy is inserted at the end of the range, so a duplicated line appears below
				// the original.
				var newTextRange = DoApplyEdit(new TextEdit(rg.ExclusiveEnd.ToEmptyRange(), text, LineBreakHandling.KeepTextBreaks));
				// A duplicated selection leaves the new copy selected; a duplicated line moves the
				// caret down one line at the same column.
				if (hadSelection)
				{
					if (newTextRange.Valid)
						_Selection.Selection = new SourceRange(rg.ExclusiveEnd, newTextRange);
				}
				else
					_Selection.Caret = new SourceCoordinates(pos.Line + 1, pos.CharOffset);
			}

			public void SelectAll(ICommandExecutor ctx)
			{
				// An invalid range from GetSelection leaves the selection and caret unchanged;
				// otherwise the caret moves to the end of the range.
				var range = _Selection.GetSelection();
				if (!range.IsValid)
					return;
				_Selection.Selection = range;
				_Selection.Caret = range.ExclusiveEnd;
			}

			public void ToggleOverwriteMode(ICommandExecutor ctx)
			{
				IsOverwriteMode  = !IsOverwriteMode;
			}

			/// <summary>
			/// Builds an edit that replaces only the line's leading whitespace; offset is both
			/// input and output. An offset inside the indent changes just the part before it and
			/// becomes that part's new length. Any other offset changes the whole indent, and an
			/// offset past the indent shifts by the length difference; e.g. 4 spaces becoming 8
			/// moves offset 10 to 14. The value -1 passed by HandleTab stays -1. Returns null for
			/// null line text or an unchanged indent.
			/// </summary>
			private TextEdit MakeEditForTabChange(int line, bool backwards, ref int offset, EditingParameters p)
			{
				string data = _Document.GetFrame(line).Text;
				if (data == null)
					return null;
				string origIndent = LineTokenizer.GetLeadingWhitespace(data);
				string newIndent;

				if (offset >= 0 && offset <= origIndent.Length)
				{
					string curIndent = p.DoUpdateIndent(origIndent.Substring(0, offset), backwards);
					newIndent = curIndent + origIndent.Substring(offset);
					offset = curIndent.Length;
				}
				else
				{
					newIndent = p.DoUpdateIndent(origIndent, backwards);
					if (offset >= origIndent.Length)
						offset = offset + (newIndent.Length - origIndent.Length);
				}
				if (newIndent == origIndent)
					return null;
				return new TextEdit(SourceRange.MakeSingleLine(line, 0, origIndent.Length), newIndent, LineBreakHandling.MatchStartLine);
			}

			public void HandleTab(ICommandExecutor ctx, bool backwards)
			{
				if (IsReadOnly || !_Selection.HasSelection())
					return;

				var sel = _Selection.Selection;
				var coords = _Selection.Caret;
				if (sel.IsValid && sel.InclusiveStart.Line != sel.ExclusiveEnd.Line)
				{
					EditingParameters p = _EditingParametersContainer.GetParameters();
					sel = sel.OrderAscending();
					List<TextEdit> edit = new List<TextEdit>();
					int lastChangedLine = sel.ExclusiveEnd.Line;
					if (sel.ExclusiveEnd.CharOffset == 0 && lastChangedLine > 0)
						lastChangedLine--;
					for (int line = sel.InclusiveStart.Line; line <= lastChangedLine; line++)
					{
						if (line == sel.ExclusiveEnd.Line && sel.ExclusiveEnd.CharOffset == 0)
							break;
						int offset = -1;
						var subEdit = MakeEditForTabChange(line, backwards, ref offset, p);
						if (subEdit != null)
							edit.Add(subEdit);
					}
					if (edit.Count > 0)
					{
						// The block edits are checked and applied together in a single
						// ResolveRange call; the read-only check is the one at the top of this
						// method.
						if (EditFilter?.Check(null, edit.ToArray()) == false)
							return;
						_Document.ResolveRange(null, edit.ToArray());
						// The new selection runs from column 0 of the first line to column 0 after
						// the last changed line, clamped to the end of line ThreadId - 1.
						var last  = new SourceCoordinates(lastChangedLine + 1, 0);
						if(last.Line >= _Document.ThreadId)
							last = new SourceCoordinates(_Document.ThreadId - 1, _Document.GetFrame(_Document.ThreadId - 1).Length);
						_Selection.Selection = new SourceRange(new SourceCoordinates(sel.InclusiveStart.Line, 0), last);
					}
				}
				else if (sel.IsValid)
					ProcessTypedText(ctx, "\t");
				else
				{
					string orig = _Document.GetFrame(coords.Line).Text;
					if (orig == null)
						return;
					string origIndent = LineTokenizer.GetLeadingWhitespace(orig);
					// With no selection, a tab at or inside the indent, or any backwards tab,
					// changes the indent and moves the caret with it; a forward tab after text
					// inserts a tab character.
					if (coords.CharOffset <= origIndent.Length || backwards)
					{
						TextEdit edit;
						// coords is a local copy, so passing its CharOffset by ref updates it to
						// the new caret column before it is stored.
						if ((edit = MakeEditForTabChange(coords.Line, backwards, ref coords.CharOffset, _EditingParametersContainer.GetParameters())) != null)
						{
							if (EditFilter?.Check(null, new[] { edit }) == false)
								return;
							_Document.ResolveRange(null, new[] { edit });
							_Selection.Caret = coords;
							_Selection.Selection = SourceRange.Invalid;
						}
					}
					else ProcessTypedText(ctx, "\t");
				}
			}
		}
	}
}
