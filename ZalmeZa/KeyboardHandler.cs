/*
 * Maps one key press to an editing, clipboard, undo, scroll or caret command on an
 * IEditableDocument, and returns true when the key was handled. The checks run in order: plain
 * Insert, Tab, Shift+Insert and Shift+Delete first, then Control shortcuts, then navigation keys.
 * With Shift, navigation extends the selection. Control keys without a shortcut fall through to
 * navigation, where Control picks word, scroll or document variants.
 */
using Dravidor.ObjectSystem.Keyboard;
using static ZalmeZa.Editor.TextDocumentCommands;
public static class KeyboardHandler
{
	public static bool TryHandleKey(KeyPress c,IEditableDocument d)
	{
		var selection=d.Selection;

		// Only plain Insert toggles overwrite mode; Control+Insert is handled as copy further
		// down.
		if (!c.HasModifier(PortableKeyModifiers.Control) && !c.HasModifier(PortableKeyModifiers.Shift) && c.KeyCode == PortableKeyCode.Insert)
			{d.Editing.ToggleOverwriteMode(null);return true;}
		// Shift+Tab passes true to HandleTab; Control+Tab is not handled here.
		if (!c.HasModifier(PortableKeyModifiers.Control) && c.KeyCode == PortableKeyCode.Tab)
			{d.Editing.HandleTab(null,c.HasModifier(PortableKeyModifiers.Shift));return true;}
		if (c.HasModifier(PortableKeyModifiers.Shift) && c.KeyCode == PortableKeyCode.Insert)
			{d.Editing.PasteFromClipboard(null);return true;}
		// Shift+Delete cuts (CopyToClipboard with true) and so never reaches the plain Delete case
		// below.
		if (c.HasModifier(PortableKeyModifiers.Shift) && c.KeyCode == PortableKeyCode.Delete)
			{d.Editing.CopyToClipboard(null,true);return true;}
		if (c.HasModifier(PortableKeyModifiers.Control)) switch(c.KeyCode)
		{
		 case PortableKeyCode.Insert: case PortableKeyCode.C:
			{d.Editing.CopyToClipboard(null,false);return true;}
		 case PortableKeyCode.V:
			{d.Editing.PasteFromClipboard(null);return true;}
		 case PortableKeyCode.X:
			{d.Editing.CopyToClipboard(null,true);return true;}
		 case PortableKeyCode.D:
			{d.Editing.DuplicateText(null);return true;}
		 case PortableKeyCode.A:
			{d.Editing.SelectAll(null);return true;}
		 case PortableKeyCode.Z:
			{
				// Control+Shift+Z redoes. Z and Y return true whether or not the document has an
				// undo manager.
				if (c.HasModifier(PortableKeyModifiers.Shift))
				{
					var redo=d.Undo;if (redo!=null) redo.Redo(null);
				}
				else
				{
					var undo=d.Undo;if (undo!=null) undo.Undo(null);
				}
			}
			return true;
		 case PortableKeyCode.Y:
			{
				// Y redoes like Control+Shift+Z.
				var undoManager=d.Undo;if (undoManager!=null) undoManager.Redo(null);
			}
			return true;
		}
		// Shift turns every navigation move below into a selection extension.
		bool extend=c.HasModifier(PortableKeyModifiers.Shift);
		switch(c.KeyCode)
		{
		 case PortableKeyCode.Left:
			if (c.HasModifier(PortableKeyModifiers.Control))
				selection.GoToRelativePosition(null,RelativePositionType.PreviousWord,extend);
			else
				selection.GoToRelativePosition(null,RelativePositionType.Left,extend);
			return true;
		 case PortableKeyCode.Right:
			if (c.HasModifier(PortableKeyModifiers.Control))
				selection.GoToRelativePosition(null,RelativePositionType.NextWord,extend);
			else
				selection.GoToRelativePosition(null,RelativePositionType.Right,extend);
			return true;
		 case PortableKeyCode.Up:
			// Control+Up and Control+Down scroll the view by one line without moving the caret.
			if (c.HasModifier(PortableKeyModifiers.Control)) d.View.ScrollLines(null,-1);
			else selection.GoToRelativePosition(null,RelativePositionType.Up,extend);
			return true;
		 case PortableKeyCode.Down:
			if (c.HasModifier(PortableKeyModifiers.Control)) d.View.ScrollLines(null,1);
			else selection.GoToRelativePosition(null,RelativePositionType.Down,extend);
			return true;
		 case PortableKeyCode.Home:
			if (c.HasModifier(PortableKeyModifiers.Control)) selection.GoToRelativePosition(null,RelativePositionType.StartOfDocument,extend);
			else selection.GoToRelativePosition(null,RelativePositionType.StartOfLine,extend);
			return true;
		 case PortableKeyCode.End:
			if (c.HasModifier(PortableKeyModifiers.Control)) selection.GoToRelativePosition(null,RelativePositionType.EndOfDocument,extend);
			else selection.GoToRelativePosition(null,RelativePositionType.EndOfLine,extend);
			return true;
		 // Page keys ignore Control.
		 case PortableKeyCode.PageUp:
			selection.GoToRelativePosition(null,RelativePositionType.PreviousPage,extend);
			return true;
		 case PortableKeyCode.PageDown:
			selection.GoToRelativePosition(null,RelativePositionType.NextPage,extend);
			return true;
		 case PortableKeyCode.Delete:
			d.Editing.DeleteText(null,false);
			return true;
		 // Backspace deletes backward (true); Delete deletes forward.
		 case PortableKeyCode.Back:
			d.Editing.DeleteText(null,true);
			return true;
		}
		// Keys not matched above are left to the caller.
		return false;
	}
	public static bool IsShiftPressed(PortableKeyModifiers d)
	{
		return (d & PortableKeyModifiers.Shift)!=0;
	}
}
