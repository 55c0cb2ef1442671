using System.Linq;
using ZalmeZa.Parsing.SemanticOutline;
using Dravidor.ObjectSystem;
using Dravidor.ObjectSystem.Keyboard;
using MeldeTia.Settings;
using EditCoords = ZalmeZa.Editor.Coordinates.SourceCoordinates;
using System.Windows;
using System.CodeDom.Compiler;

namespace ZalmeZa.Editor
{
	/// <summary>
	/// Lets a caller capture a document state now and return to it later, for example to roll back
	/// a tentative edit.
	/// </summary>
	public interface IUndoStateReference
	{
		void RevertToState();

		/// <summary>Checks if the document is different from the state the reference was created at.</summary>
		bool HasEditsSince { get; }
	}

	/// <summary>
	/// Command contracts for the text editor; each interface groups commands under the editor
	/// command namespace.
	/// </summary>
	public static class TextDocumentCommands
	{
		/// <summary>
		/// Root of the editor context menu; the Copy, Cut and Paste paths below are built from it,
		/// so renaming it moves all three entries.
		/// </summary>
		public const string EditorContextMenuName = "Editor";

		[CommandNamespace("Editor", ParentNamespace = "_Edit")]
		public interface IEditableDocument : ISystematicCommandTarget
		{
			IUndoManager Undo { get; }

			ISelectionCommands Selection { get; }

			IDocumentViewCommands View { get; }

			IEditingCommands Editing { get; }

			/// <summary>Creates an object that can be used at a later point to revert the document to exactly the same state it is at the moment it is called.</summary>
			IUndoStateReference CreateUndoStateReference();

			/// <summary>
			/// Settable so a caller can swap the filter applied to edits at runtime.
			/// </summary>
			IRuleChecker EditFilter { get; set; }

			/// <summary> 
			/// Gets or sets the amount by which PageUp and PageDown navigation buttons should scroll the document. 
			/// 1 is the usual page, 2 would be the double page etc.
			/// </summary>

			int PageUpDownAmount { set; }
		}

		/// <summary>
		/// These command groups are reached through the matching properties of IEditableDocument.
		/// </summary>
		[ShowableAtRuntime(typeof(IEditableDocument))]
		public interface IDocumentViewCommands : ISystematicCommandTarget
		{
			/// <summary>
			/// One method serves two commands: the main one scrolls up one line (-1), the alternate
			/// scrolls down one line (1).
			/// </summary>
			[CommandWithArgument(null, -1)]
			[AlternateCommandWithArgument(null, 1)]
			void ScrollLines(ICommandExecutor mods, int lineCount);
		}

		[ShowableAtRuntime(typeof(IEditableDocument))]
		public interface IEditingCommands : ISystematicCommandTarget
		{
			/// <summary>Gets a value indicating if the editor is in the overwrite mode.</summary>
			bool IsOverwriteMode { get; }

			/// <summary>
			/// Delete and Backspace share one handler; the flag tells which side of the caret to
			/// remove, and both stay out of menus.
			/// </summary>
			[CommandWithArgument("Delete", false, HideFromMenu = true)]
			[AlternateCommandWithArgument("Backspace", true, HideFromMenu = true)]
			void DeleteText(ICommandExecutor mods, bool isBackspace);

			/// <summary>
			/// Receives text as typed, so it may be one character or a longer run of input.
			/// </summary>
			void ProcessTypedText(ICommandExecutor mods, string text);

			/// <summary>
			/// Copy and Cut share one handler; true means the selection is also removed after
			/// copying.
			/// </summary>
			[CommandWithArgument("Copy", false, ContextMenuPath = EditorContextMenuName + "/Copy")]
			[AlternateCommandWithArgument("Cut", true, ContextMenuPath = EditorContextMenuName + "/Cut")]
			void CopyToClipboard(ICommandExecutor modifiers, bool hasToCutToClipboard);

			[VisibleCommand("Paste", ContextMenuPath = EditorContextMenuName + "/Paste")]
			void PasteFromClipboard(ICommandExecutor mods);

			[VisibleCommand("Duplicate")]
			void DuplicateText(ICommandExecutor modifiers);

			[VisibleCommand("Select All")]
			void SelectAll(ICommandExecutor modifiers);

			[VisibleCommand("Toggle Overwrite Mode")]
			void ToggleOverwriteMode(ICommandExecutor mods);

			/// <summary>
			/// Handle the TAB key. If there is a selection, it extends it.
			/// If the cursor is inside of the text or line start has non-whitespace characters before the cursor, the command
			/// inserts a tab or changes the current selection (depending on the settings). 
			/// Otherwise, when there is no selection and the cursor is a whitespace start of a line, the command inserts the appropriate indentation
			/// depending on the settings.
			/// </summary>
			[VisibleCommand(ConsumesShift = true)]
			void HandleTab(ICommandExecutor mods, bool isForward);
		}

		[ShowableAtRuntime(typeof(IEditableDocument))]
		public interface ISelectionCommands : ISystematicCommandTarget
		{
			/// <summary>
			/// ConsumesShift lets the handler see Shift itself, so Shift plus a move extends the
			/// selection rather than running a separate command.
			/// </summary>
			[VisibleCommand(ConsumesShift = true)]
			void GoToRelativePosition(ICommandExecutor mods, RelativePositionType position, bool isWordNavigationMode);
			/// <summary>
			/// Marked non-systematic because it takes a text position argument that a plain key or
			/// menu binding cannot supply.
			/// </summary>
			[NonSystematic]
			void GoToVisualPosition(ICommandExecutor mods, TextPosition e, DisplayKind displayKind, bool extendSelection, bool isDragging);

			void SelectCurrentWord(ICommandExecutor mods);

			/// <summary>
			/// Non-systematic for the same reason: it needs an explicit position from the caller.
			/// </summary>
			[NonSystematic]
			void SelectCurrentWordEx(ICommandExecutor mods, TextPosition e, bool includeLineBreaksInTextStart);
		}

		[ShowableAtRuntime(typeof(IEditableDocument))]
		public interface IUndoManager : ISystematicCommandTargetWithStatus
		{
			/// <summary>
			/// The command status is read from the property named here; renaming CanUndo or CanRedo
			/// breaks that link without a compile error.
			/// </summary>
			[VisibleCommand("_Undo", ToolbarItemPath = "Undo", CommandStatusPropertyName = "CanUndo")]
			void Undo(ICommandExecutor ctrl);
			[VisibleCommand("_Redo", ToolbarItemPath = "Redo", CommandStatusPropertyName = "CanRedo")]
			void Redo(ICommandExecutor ctrl);
			ThemeKind CanUndo { get; }
			ThemeKind CanRedo { get; }
		}

		/// <summary>
		/// Targets for GoToRelativePosition; the word values pair with its word navigation flag.
		/// </summary>
		public enum RelativePositionType
		{
			Left, Right, Up, Down, StartOfLine, EndOfLine, StartOfDocument, EndOfDocument, PreviousPage, NextPage, PreviousWord, NextWord
		}
	}
}
