using Dravidor.GUI.Portable.Controls.RuleBased;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

/// <summary>
/// Changes are stored as TextChangeTriple: the offset, the added length and the removed length.
/// </summary>
public class TextChangeArgs : EventArgs
{
	/// <summary>
	/// Text of the editor after the change
	/// </summary>
	private readonly string OriginalString;

	private readonly TextChangeTriple[] _changes;

	public readonly TextBox Editor;

	/// <summary>
	/// Last typed character or '\0' if a paste or a removal was performed
	/// </summary>
	public readonly char TypedChar;

	/// <summary>
	/// True only for a single change that inserts more than one character at offset 0.
	/// </summary>
	public bool IsLeadingInsertion
	{
		get
		{
			if (_changes?.Length == 1)
			{
				var change = _changes[0];
				return change.AddedLength > 1 && change.Offset == 0;
			}
			return false;
		}
	}

	public TextChangeArgs(TextBox textBox, IEnumerable<TextChangeTriple> changes)
	{
		this.Editor = textBox;
		var s = textBox.Text;
		this.OriginalString = s;
		_changes = changes?.ToArray();

		if (_changes != null && _changes.Length == 1 && s != null)
		{
			var change = _changes[0];
			// A single one-character insertion counts as typing; TypedChar is the inserted
			// character, read from the new text. Pastes, removals and multiple changes leave it
			// '\0'.
			if (change.AddedLength == 1 && change.Offset >= 0 && change.Offset < s.Length)
				TypedChar = s[change.Offset];
		}
	}

	public override string ToString() => $"{OriginalString} ({_changes?.Length} changes)";

	/// <summary>
	/// Moves caretPosition past every change at or before it by (added - removed). Returns false
	/// when the caret falls inside a removed range. Example: caret 10, change at 4 removing 2 and
	/// adding 5 gives 13.
	/// </summary>
	public bool AdjustOffset(ref int caretPosition, bool insertionTakesPreference)
	{
		if (_changes == null)
			return false;
		foreach (var change in _changes)
		{
			if (caretPosition >= change.Offset)
			{
				// A caret sitting exactly at the end of the replaced range stays put unless
				// insertions take preference.
				if ((caretPosition == change.Offset + change.RemovedLength) && !insertionTakesPreference)
					continue;
				if (caretPosition >= change.Offset + change.RemovedLength)
					caretPosition = caretPosition + (change.AddedLength - change.RemovedLength);
				else
					return false;
			}
		}
		return true;
	}
}
