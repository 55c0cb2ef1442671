/*
 * Keeps undo and redo history for a document by listening to its StateChanged event and storing
 * each reported edit group as an EditRecord. New typing of single insertions or deletions is
 * merged into the previous record when the pieces touch. Undo and Redo replay stored edits inside
 * a group attached with an UndoRelatedGroupRequestor, so the same event handler sees them and only
 * moves _CurrentStateNumber instead of recording them again. _CurrentStateNumber and
 * _SavedStateNumber together tell whether a step lands on the saved state, and state references
 * built from the counter can later undo back to a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.ObjectSystem;
using ZalmeZa.Editor.Coordinates;
using static ZalmeZa.Editor.Auxiliary.UndoManager;

namespace ZalmeZa.Editor.Auxiliary
{
	public class UndoManager : TextDocumentCommands.IUndoManager, ISystematicCommandTargetWithStatus
	{
		/// <summary>
		/// Once the undo list exceeds this count, DoAddUndoRecord drops the oldest records from the
		/// front.
		/// </summary>
		public const int MaximumUndoRecordCount = 1000;

		public bool IsReadOnly { get; internal set; }
		IDebugSession _InnerDocument;
		/// <summary>
		/// The last element is the newest record; Undo takes from the end and Redo pushes back onto
		/// it.
		/// </summary>
		List<EditRecord> _UndoStack = new List<EditRecord>();
		/// <summary>
		/// Filled by Undo and emptied by any new edit that is not part of an undo or redo group.
		/// </summary>
		List<EditRecord> _RedoStack = new List<EditRecord>();
		readonly IEnumValueHandler<Capability> _Logger;
		readonly IPrompt _Interactivity;

		public UndoManager(IDebugSession innerDocument, IEnumValueHandler<Capability> logger, IPrompt interactivity)
		{
			_InnerDocument = innerDocument;
			_Logger = logger;
			// All recording, and all counter movement after undo and redo, happens in this
			// handler.
			_InnerDocument.StateChanged += _InnerDocument_ProcessAdvancedEditEvent;
            _Interactivity = interactivity;
		}

		/// <summary>
		/// Goes up by one for each new record or redo and down by one for each undo; a merge into
		/// the previous record leaves it unchanged.
		/// </summary>
		int _CurrentStateNumber;
		/// <summary>
		/// -1 matches no reachable step until a save event or an unmodified check copies the
		/// current number here.
		/// </summary>
		int _SavedStateNumber = -1;


        enum UndoOperation
        {
            Undo,
            Redo,
        }

        /// <summary>
        /// Passed as the group context during Undo and Redo so the handler can tell replayed edits
        /// from user edits. RestoredState is the record's starting state when undoing and the state
        /// captured just before the last undo when redoing.
        /// </summary>
        private class UndoRelatedGroupRequestor : IRestorable, IUndoGroupRequestor, IStateHolder
        {
            public bool IsRestoringSavedState { get; }
            public SavedPosition RestoredState { get; }
            public readonly bool IsUndoing;
            public readonly EditRecord Record;
            public UndoRelatedGroupRequestor(bool restoringSavedState, EditRecord record, UndoOperation op)
            {
                IsRestoringSavedState = restoringSavedState;
                IsUndoing = (op == UndoOperation.Undo);
                Record = record;
                RestoredState = IsUndoing ? record.StartingState : record.StateBeforeUndoing;
            }
        }

        private class UndoEditRequestor : SavedStateEditRequestor, IEditRequestor, ILineEditObserver
        {
            EditRecord _Edit;
            int _Index;
            private readonly bool _IsRedo;
            bool _GoingTowardsSavedState;

            /// <summary>
            /// savedStateDistance is saved minus current; a redo moves toward the saved state when
            /// it is positive, an undo when it is negative.
            /// </summary>
            public UndoEditRequestor(EditRecord edit, int index, bool isRedo, int savedStateDistance)
            {
                _Edit = edit;
                _Index = index;
                _IsRedo = isRedo;
                if (isRedo)
                    _GoingTowardsSavedState = savedStateDistance > 0;
                else
                    _GoingTowardsSavedState = savedStateDistance < 0;
            }

            /// <summary>
            /// For undo, End comes from the stored bounds; for redo, the stored End is replaced
            /// with the new report. Start is restored from the stored bounds when the step moves
            /// toward the saved state, and otherwise overwritten, so the next replay in the
            /// opposite direction finds them.
            /// </summary>
            public OptionalBounds OnLinesEdited(TranslatedEdit report)
            {
                var oldState = default(OptionalBounds);
                if (!_IsRedo)
                    oldState.End = _Edit.RecordedEdits[_Index].SavedLineStates.End;
                else
                    _Edit.RecordedEdits[_Index].SavedLineStates.End = report.Bounds.End;
                if (_GoingTowardsSavedState)
                    oldState.Start = _Edit.RecordedEdits[_Index].SavedLineStates.Start;
                else
                    _Edit.RecordedEdits[_Index].SavedLineStates.Start = report.Bounds.Start;
                return oldState;
            }
        }

        /// <summary>
        /// Captures only the counter value, so the reference stays meaningful only while undo steps
        /// follow the same numbering.
        /// </summary>
        public IUndoStateReference CreateCurrentStateReference() => new UndoStateReference(this, _CurrentStateNumber);

        class UndoStateReference : IUndoStateReference
        {
            UndoManager _UndoManager;
            int _SavedStateNumber;

            public UndoStateReference(UndoManager manager, int savedStateNumber)
            {
                _UndoManager = manager;
                _SavedStateNumber = savedStateNumber;
            }

            public void RevertToState()
            {
                // Example: current 5 and reference 3 run Undo twice. Undo returns without changing
                // the counter when read-only, empty or refused by a checkpoint, so the distance
                // check throws instead of looping forever.
                while (_UndoManager._CurrentStateNumber > _SavedStateNumber)
                {
                    var oldDistance = Math.Abs(_UndoManager._CurrentStateNumber - _SavedStateNumber);
					_UndoManager.Undo(null);
                    if (Math.Abs(_UndoManager._CurrentStateNumber - _SavedStateNumber) >= oldDistance)
                        throw new Exception("Internal error. Attempting to revert to a saved state increased the distance to it.");
                }
            }

            /// <summary>
            /// Becomes false once undo has gone back to or past the referenced number.
            /// </summary>
            public bool HasEditsSince => _UndoManager._CurrentStateNumber > _SavedStateNumber;

            public override string ToString() => $"#{_SavedStateNumber}";
        }

        /// <summary>
        /// One undo step, holding every edit of one reported group in the order applied.
        /// </summary>
        private class EditRecord
        {
            public RecordedEdit[] RecordedEdits;

            public enum MergeableType
            {
                None,
                Insertion,
                Deletion,
            }

            public readonly string Name;
          
            /// <summary>
            /// Taken from the group's context when that context is an IDocumentSource. A non-null
            /// value blocks merging and must match the prompt before the record can be undone; Undo
            /// clears it afterwards.
            /// </summary>
            public IFilterPredicate Checkpoint { get; set; }

            public readonly SavedPosition StartingState;
            /// <summary>
            /// Written by the handler when this record is undone, then used as the restored state
            /// on redo.
            /// </summary>
            public SavedPosition StateBeforeUndoing;

            public EditRecord(EditGroupBase set)
            {
                RecordedEdits = set.EditedItems.ArraySelect(d => new RecordedEdit(d));
                Name = set.Description;
                StartingState = set.State;
                Checkpoint = (set?.Context as IDocumentSource)?.Document;
            }

            public bool TryMergeWith(IEnumerable<TranslatedEdit> newEdits, IEnumValueHandler<Capability> logger)
            {
                // Only a single-edit record can absorb a single new edit, and never when a
                // checkpoint is set.
                if (RecordedEdits.Length != 1 || newEdits.Count() != 1)
                    return false;

                if (Checkpoint != null)
                    return false;

                var oldEdit = RecordedEdits[0];
                var newEdit = new RecordedEdit(newEdits.First());
                logger?.HandleValue(Capability.Admin, $"Merging undo records: {oldEdit} + {newEdit}");

                if (oldEdit.Type == MergeableType.None || oldEdit.Type != newEdit.Type)
                    return false;

                // A line break typed alone always starts a new record.
                if (StringHelpers.IsLineBreak(newEdit.NewText))
                    return false;

                // Right merge, e.g. "a" inserted at (1,5) ends at (1,6); "b" inserted at (1,6)
                // gives one insertion "ab" at (1,5). A forward delete at the same start also lands
                // here, since a deletion's end equals its start.
                if (newEdit.Range.InclusiveStart == oldEdit.EndCoordinates)
                {
                    RecordedEdits[0] = RecordedEdit.Combine(oldEdit, newEdit, true);
                    logger?.HandleValue(Capability.Admin, $"Right-merged to {RecordedEdits[0]}");
                    return true;
                }
                else if (newEdit.Range.ExclusiveEnd == oldEdit.Range.InclusiveStart)
                {
                    RecordedEdits[0] = RecordedEdit.Combine(newEdit, oldEdit, false);
                    logger?.HandleValue(Capability.Admin, $"Left-merged to {RecordedEdits[0]}");
                    return true;
                }

                return false;
            }

            public struct RecordedEdit
            {
                public SourceRange Range;
                public string OldText, NewText;
                public OptionalBounds SavedLineStates;

                public RecordedEdit(SourceRange range, string oldText, string newText, OptionalBounds mask)
                {
                    Range = range;
                    OldText = oldText;
                    NewText = newText;
                    SavedLineStates = mask;
                }

                public RecordedEdit(TranslatedEdit edit) : this(edit.OldRange, edit.Text, edit.Change.Text, edit.Bounds)
                {
                }

                /// <summary>
                /// Where the inserted text ends, computed from the start and NewText, not from
                /// Range.
                /// </summary>
                public SourceCoordinates EndCoordinates => CoordinateCalculator.GetEndPosition(Range.InclusiveStart, NewText);

                /// <summary>
                /// An empty OldText counts as insertion whatever NewText holds; only a nonempty old
                /// text replaced by empty text is a deletion, and a replacement is None and never
                /// merges.
                /// </summary>
                public MergeableType Type
                {
                    get
                    {
                        if (!string.IsNullOrEmpty(OldText))
                        {
                            if (string.IsNullOrEmpty(NewText))
                                return MergeableType.Deletion;
                        }
                        else
                            return MergeableType.Insertion;
                        return MergeableType.None;
                    }
                }

                /// <summary>
                /// Replays the edit forward over its original range, which still holds OldText
                /// after an undo.
                /// </summary>
                public TextEdit ToEditRequest() => new TextEdit(Range, NewText, LineBreakHandling.MatchStartLine);

                public override string ToString() => $"({Range}): '{TextEdit.Escape(OldText)}' => '{TextEdit.Escape(NewText)}'";

                /// <summary>
                /// first is always the left edit. The second range is shifted so it starts at
                /// first's end, and the result spans from first's start to that shifted end with
                /// both texts joined left to right.
                /// </summary>
                public static RecordedEdit Combine(RecordedEdit first, RecordedEdit second, bool appendSecond)
                {
                    var newRange = second.Range.SameDeltaNewStart(first.Range.ExclusiveEnd);
                    var newLineState = appendSecond ? first.SavedLineStates : second.SavedLineStates;
                    var rightMostEdit = appendSecond ? second : first;
                    // Line bounds are joined only when the right edit spans several lines and both
                    // sides hold bits; one bit for the shared boundary line is dropped, the
                    // second's first when appending and the first's last when prepending.
                    if (newLineState.HasAny && rightMostEdit.Range.ExclusiveEnd.Line > rightMostEdit.Range.InclusiveStart.Line && rightMostEdit.SavedLineStates.HasAny)
                    {
                        if (appendSecond)
                            newLineState = new OptionalBounds(new BitList(EnumerableExtensions.ConcatAll(new[] { first.SavedLineStates.Start?.AsEnumerable(), second.SavedLineStates.Start?.AsEnumerable()?.Skip(1) })), new BitList(EnumerableExtensions.ConcatAll(new[] { first.SavedLineStates.End?.AsEnumerable(), second.SavedLineStates.End?.AsEnumerable()?.Skip(1) })));
                        else
                            newLineState = new OptionalBounds(new BitList(EnumerableExtensions.ConcatAll(new[] { first.SavedLineStates.Start?.AsEnumerable()?.Take((first.SavedLineStates.Start?.BitCount ?? 1) - 1), second.SavedLineStates.Start?.AsEnumerable() })), new BitList(EnumerableExtensions.ConcatAll(new[] { first.SavedLineStates.End?.AsEnumerable()?.Take((first.SavedLineStates.End?.BitCount ?? 1) - 1), second.SavedLineStates.End?.AsEnumerable() })));
                    }

                    return new RecordedEdit(new SourceRange(first.Range.InclusiveStart, newRange.ExclusiveEnd), first.OldText + second.OldText, first.NewText + second.NewText, newLineState);
                }

                /// <summary>
                /// Replaces the span the new text occupies with the old text, which reverses the
                /// edit.
                /// </summary>
                public TextEdit MakeReverseEdit() => new TextEdit(new SourceRange(Range.InclusiveStart, EndCoordinates), OldText, LineBreakHandling.MatchStartLine);
            }
        }


        private void _InnerDocument_ProcessAdvancedEditEvent(object sender, DocumentEventArgs e)
        {
            // IsRunning is the document's modified flag (EditorDocument takes its fall to false
            // as the save): while it is clear, the step an edit group starts from is the saved one.
            if (e is SaveStateEventArgs && !_InnerDocument.IsRunning)
                _SavedStateNumber = _CurrentStateNumber;
            // Every edit group reaches this branch, whether user edits or edits replayed by Undo
            // and Redo.
            if (e is RestoreStateEventArgs edited)
            {
                if (e.Context?.Context is UndoRelatedGroupRequestor ir)
                {
                    if (ir.IsUndoing)
                    {
                        // Stored so a later redo can restore exactly this state.
                        ir.Record.StateBeforeUndoing = e.Context.State;
                        _CurrentStateNumber--;
                        return;
                    }
                    _CurrentStateNumber++;
                    return; //Already recorded as grouped requestor.
                }

				// Any fresh edit makes the undone records unreachable, so redo history is
				// discarded.
				_RedoStack.Clear();

                // Merging is skipped at the saved step so the saved state stays a boundary between
                // records and undo can return to it exactly.
                if (_CurrentStateNumber != _SavedStateNumber)
				{
					EditRecord prev = _UndoStack.LastOrDefault();
					if (prev?.TryMergeWith(edited.Context.EditedItems, _Logger) == true)
						return;
				}

				var rec = new EditRecord(edited.Context);
                DoAddUndoRecord(rec);
                _CurrentStateNumber++;
            }
        }

        /// <summary>
        /// Status is raised only when the list goes from empty to one record, the point where
        /// CanUndo changes; trimming, e.g. 1001 records, removes one from the front.
        /// </summary>
        private void DoAddUndoRecord(EditRecord rec)
        {
            _UndoStack.Add(rec);
            if (_UndoStack.Count > MaximumUndoRecordCount)
                _UndoStack.RemoveRange(0, _UndoStack.Count - MaximumUndoRecordCount);
            if (_UndoStack.Count == 1)
                CommandStatusChanged?.Invoke(this, null, null);
        }

        public event TextWriterAction<ISystematicCommandTargetWithStatus> CommandStatusChanged;

        /// <summary>
        /// Default means available and Dark unavailable; read-only always reports Dark. CanRedo
        /// follows the same rule for the redo list.
        /// </summary>
        public ThemeKind CanUndo
        {
            get
            {
                if (IsReadOnly)
                    return ThemeKind.Dark;
                if (_UndoStack.Count > 0)
                    return ThemeKind.Default;
                return ThemeKind.Dark;
            }
        }

        public ThemeKind CanRedo
        {
            get
            {
                if (IsReadOnly)
                    return ThemeKind.Dark;
                if (_RedoStack.Count > 0)
                    return ThemeKind.Default;
                return ThemeKind.Dark;
            }
        }

        /// <summary>
        /// The counter is not changed here; it rises when the handler sees the replayed group.
        /// </summary>
        public void Redo(ICommandExecutor args)
        {
            if (IsReadOnly)
                return;

            if (_RedoStack.Count > 0)
            {
                var rec = _RedoStack.Last();
                // Before an undo or redo, the saved marker is moved to the current number while
                // the document is unmodified. The requestor's flag then shows whether this step
                // lands on the marker.
                if (!_InnerDocument.IsRunning)
                    _SavedStateNumber = _CurrentStateNumber;
                _RedoStack.RemoveRange(_RedoStack.Count - 1, 1);

				// The flag is true when the saved marker is one step ahead, e.g. saved 4 and
				// current 3.
				using (_InnerDocument.Attach(new UndoRelatedGroupRequestor(_SavedStateNumber == _CurrentStateNumber + 1, rec, UndoOperation.Redo), "(redo)", true))
                {
                    // Edits replay in their original order, since each was recorded against the
                    // text left by the ones before it.
                    for (int i = 0; i < rec.RecordedEdits.Length; i++)
                    {
                        var edit = rec.RecordedEdits[i].ToEditRequest();
                        // Example: saved 3 and current 2 give distance 1, so this redo moves
                        // toward the saved state.
                        _InnerDocument.ResolveRange(new UndoEditRequestor(rec, i, true, _SavedStateNumber - _CurrentStateNumber), new TextEdit[] { edit });
                    }
                }

                _UndoStack.Add(rec);
                CommandStatusChanged?.Invoke(this, null, null);
            }
        }

        /// <summary>
        /// The counter drops in the handler once the reversed group is reported.
        /// </summary>
        public void Undo(ICommandExecutor args)
        {
            if (IsReadOnly)
                return;

            if (_UndoStack.Count > 0)
            {
                var rec = _UndoStack.Last();
                // A refused checkpoint leaves both lists and the counter untouched.
                if(rec.Checkpoint?.Matches(_Interactivity) == false)
                    return;
                // Cleared so undoing the same record again after a redo asks no second time.
                rec.Checkpoint = null;
                _UndoStack.RemoveRange(_UndoStack.Count - 1, 1);
                if (!_InnerDocument.IsRunning)
                    _SavedStateNumber = _CurrentStateNumber;

				_RedoStack.Add(rec);
                // The flag is true when the saved marker is one step behind, e.g. saved 2 and
                // current 3.
                using (_InnerDocument.Attach(new UndoRelatedGroupRequestor(_SavedStateNumber == _CurrentStateNumber - 1, rec, UndoOperation.Undo), "(undo)", true))
                {

                    // Reverse order undoes later edits first, so each reverse edit meets the text
                    // its own edit produced.
                    for (int i = rec.RecordedEdits.Length - 1; i >= 0; i--)
                    {
                        var edit = rec.RecordedEdits[i].MakeReverseEdit();
						_InnerDocument.ResolveRange(new UndoEditRequestor(rec, i, false, _SavedStateNumber - _CurrentStateNumber), new TextEdit[] { edit });
					}
                }
                CommandStatusChanged?.Invoke(this, null, null);
            }
        }
    }
}
