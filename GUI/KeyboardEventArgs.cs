using System;
using Dravidor.ObjectSystem.Keyboard;

/// <summary>
/// A key press with its modifiers, as KeyboardInputMapper builds it from a character or a chord.
/// </summary>
public struct KeyPress
{
	public readonly PortableKeyModifiers Modifiers;
	public readonly PortableKeyCode KeyCode;

	public KeyPress(PortableKeyModifiers modifiers, PortableKeyCode keyCode)
	{
		Modifiers = modifiers;
		KeyCode = keyCode;
	}

	public bool HasModifier(PortableKeyModifiers modifier) => (Modifiers & modifier) == modifier;
}

/// <summary>
/// Keyboard input as the portable controls see it: either a key chord or typed text. A handler
/// that consumes the input sets it handled, and the control stops routing it.
/// </summary>
public abstract class KeyboardEventArgs : EventArgs
{
	bool _Handled;

	public bool IsHandled() => _Handled;

	public void SetHandled(bool handled)
	{
		_Handled = handled;
	}

	public class KeyChord : KeyboardEventArgs
	{
		public readonly PortableKeyCode Key;
		public readonly PortableKeyModifiers Modifiers;

		public KeyChord(PortableKeyCode key, PortableKeyModifiers modifiers)
		{
			Key = key;
			Modifiers = modifiers;
		}

		/// <summary>
		/// PortableKeyModifiers does not tell the left and right keys apart, so this keeps every
		/// modifier.
		/// </summary>
		public KeyPress WithoutLeftRight() => new KeyPress(Modifiers, Key);
	}

	public class TextInputEvent : KeyboardEventArgs
	{
		public readonly string Text;

		public TextInputEvent(string text)
		{
			Text = text;
		}
	}
}
