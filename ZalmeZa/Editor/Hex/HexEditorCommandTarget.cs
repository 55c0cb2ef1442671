/*
 * Adapts a hex editing session and its view to the text-editor command interfaces. The target
 * builds three nested command objects, and each keeps a back-reference to it so it can reach the
 * shared session and view. Typed text goes through ProcessTypedText. That method may first send a
 * one-byte packet to the session, then aligns the caret onto the next editable element and hands
 * the text to the session's OpenChannel. If the session's reply asks for the next character, it
 * moves the caret right and aligns it again. Selection commands inherit caret movement from
 * CaretNavigator and only adjust the starting position before delegating to it.
 */
using Dravidor.ObjectSystem;
using System;
using System.Linq;

namespace ZalmeZa.Editor.Hex
{
    public class HexEditorCommandTarget : TextDocumentCommands.IEditableDocument, ISystematicCommandTarget
    {
        readonly IRemoteSession _Document;
        readonly IOutlineCursor _View;
        /// <summary>
        /// Stored as the concrete type so that PageSize and AlignCaretPositionToNextEditedElement
        /// stay reachable; the Selection property exposes it only through the interface.
        /// </summary>
        SelectionCommands _Selection;

        public HexEditorCommandTarget(IRemoteSession document, IOutlineCursor view)
        {
            _Document = document;
            _View = view;
            // The view and document fields must be assigned before this line, because the
            // SelectionCommands constructor passes them to its base.
            _Selection = new SelectionCommands(this);
            View = new DocumentViewCommands(this);
            Editing = new EditingCommands(this);
        }

        public IRuleChecker EditFilter { get; set; }

        /// <summary>
        /// This property is write-only and just forwards the value to the selection navigator's
        /// PageSize.
        /// </summary>
        public int PageUpDownAmount
        {
            set { _Selection.PageSize = value; }
        }

        public TextDocumentCommands.IUndoManager Undo => null;

        public TextDocumentCommands.ISelectionCommands Selection => _Selection;

        public TextDocumentCommands.IDocumentViewCommands View { get; }

        public TextDocumentCommands.IEditingCommands Editing { get; }

        public IUndoStateReference CreateUndoStateReference()
        {
            return null;
        }

        class SelectionCommands : CaretNavigator, TextDocumentCommands.ISelectionCommands, ISystematicCommandTarget
        {
            readonly HexEditorCommandTarget _Target;

            public SelectionCommands(HexEditorCommandTarget owner) : base(owner._View, owner._Document)
            {
                _Target = owner;
            }


            public void SelectCurrentWord(ICommandExecutor destination)
            {
            }

            public void SelectCurrentWordEx(ICommandExecutor destination, TextPosition fromPosition, bool includeWordStart)
            {
            }

            /// <summary>
            /// Normalizes the start position before the inherited move. A styled element with a
            /// non-zero offset is restarted at offset 0 of the same element, unless the offset
            /// equals the element's Index and the layout lists no node after it. For example,
            /// offset 1 in an element with Index 2 becomes offset 0. A ranged-setting anchor is
            /// swapped for the first styled sibling found, at offset 0, and is left unchanged if
            /// there is none.
            /// </summary>
            public override void GoToVisualPosition(ICommandExecutor destination, TextPosition fromPosition,
                DisplayKind type, bool includeCurrentCharacter, bool allowVirtualMovesOnEmptyString)
            {
                var currently = fromPosition.Anchor as IStyledElement;
                if (currently != null && fromPosition.Offset > 0)
                {
                    if (fromPosition.Offset != currently.Index ||
                        Layout.EnumerateNodes(fromPosition.Line, currently, 1, 1).Any())
                        fromPosition = new TextPosition(fromPosition.Line, fromPosition.Anchor, 0);
                }
                else if (fromPosition.Anchor is IRangedSetting)
                {
                    currently =
                        (PageCache.WalkSiblings(fromPosition.Line, fromPosition.Anchor, 1, 1))?
                        .OfType<IStyledElement>()?
                        .FirstOrDefault();
                    if (currently != null)
                        fromPosition = new TextPosition(fromPosition.Line, currently, 0);
                }

                base.GoToVisualPosition(destination, fromPosition, type, includeCurrentCharacter,
                    allowVirtualMovesOnEmptyString);
            }


            internal TextPosition AlignCaretPositionToNextEditedElement(TextPosition value)
            {
                // A null anchor makes this lifted comparison false, so only non-null anchors whose
                // offset equals their Index enter this branch.
                if (value.Offset == value.Anchor?.Index)
                {
                    // The move call may fill this ref argument; a fresh null is passed and the
                    // result is discarded.
                    IOptionalLookup lookup = null;
                    var newPos = GetCaretPosAfterMove(TextDocumentCommands.RelativePositionType.Right, value, ref lookup, false);
                    // Moving right did not reach a different element, so the original position is
                    // kept as it is.
                    if (newPos.Anchor == value.Anchor)
                        return value;
                    return new TextPosition(newPos.Line, newPos.Anchor, 0);
                }

                //If it is an empty document, move it to the beginning of that document
                if (value.Anchor == null)
                    if (value.Line is PageCache.SourceLine sourceLine)
                        value = new TextPosition(value.Line, sourceLine.GetElements()?.FirstOrDefault(), 0);
                return value;
            }
        }

        class DocumentViewCommands : TextDocumentCommands.IDocumentViewCommands, ISystematicCommandTarget
        {
            readonly HexEditorCommandTarget _Target;

            public DocumentViewCommands(HexEditorCommandTarget owner)
            {
                _Target = owner;
            }

            public void ScrollLines(ICommandExecutor destination, int shift)
            {
            }
        }

        class EditingCommands : TextDocumentCommands.IEditingCommands, ISystematicCommandTarget
        {
            readonly HexEditorCommandTarget _Target;

            public EditingCommands(HexEditorCommandTarget owner)
            {
                _Target = owner;
            }

            public bool IsOverwriteMode => false;

            public void DeleteText(ICommandExecutor destinationOrAll, bool cursorInfront)
            {
            }

            public void ProcessTypedText(ICommandExecutor destination, string text)
            {
                // Snapshot of the caret before any change, used both for the checks below and as
                // the starting point for alignment.
                var oldPos = _Target._Document.Caret;

                if (oldPos.Anchor is IChainable line && oldPos.Offset == line.Index)
                {
                    // The one-byte packet is sent only when the caret offset equals its anchor's
                    // Index and both view enumerations from the caret come back empty.
                    if (!_Target._View.EnumerateNodes(oldPos.Line, line, 1, 1).Any())
                    {
                        if (!_Target._View.EnumerateRange(oldPos.Line, 1, 1, false).Any())
                        {
                            _Target._Document.SendPacket(new byte[1]);
                        }
                    }
                }
                else if (oldPos.Anchor == null)
                {
                    // A null element list fails the Count == 0 test, so only a line whose element
                    // list exists and is empty sends the packet.
                    if (oldPos.Line is PageCache.SourceLine sourceLine)
                        if (sourceLine.GetElements()?.Count == 0)
                        {
                            _Target._Document.SendPacket(new byte[1]);
                        }
                }


                // Aligning first means a caret sitting at an element's Index moves to offset 0 of
                // the following element, so the text is applied there.
                _Target._Document.Caret = _Target._Selection.AlignCaretPositionToNextEditedElement(oldPos);
                // When RequiresNextCharacter is set, the caret is moved right and then re-aligned,
                // so it lands at the start of the next element.
                if ((_Target._Document.OpenChannel(text) & ToggleKind.RequiresNextCharacter) !=
                    0)
                {
                    _Target._Selection.GoToRelativePosition(destination, TextDocumentCommands.RelativePositionType.Right, false);
                    _Target._Document.Caret = _Target._Selection.AlignCaretPositionToNextEditedElement(_Target._Document.Caret);
                }
            }

            public void CopyToClipboard(ICommandExecutor destination, bool cutOut)
            {
            }

            public void PasteFromClipboard(ICommandExecutor destination)
            {
            }

            public void DuplicateText(ICommandExecutor destination)
            {
            }

            public void SelectAll(ICommandExecutor destination)
            {
            }

            public void ToggleOverwriteMode(ICommandExecutor destination)
            {
            }

            public void HandleTab(ICommandExecutor destination, bool backward)
            {
                // The backward flag and the destination are ignored; the caret changes only when
                // both it and the resolved position are valid.
                var doc = _Target._Document;
                var caret = doc.Caret;
                if (caret.IsValid)
                {
                    var newPos = HexEditorView.ResolveElement(caret);
                    if (newPos.IsValid)
                        doc.Caret = newPos;
                }
            }
        }
    }
}
