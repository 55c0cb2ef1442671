/*
 * Carries the modifiers, key and repeat state of a key command; Handled is the only writable
 * field, for handlers to mark it consumed.
 */
using System;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Tools;

public class KeyCommandEventArgs : EventArgs
{
	public readonly PortableKeyModifiers Modifiers;
	public readonly TextPosition Key;
	public readonly bool IsRepeat;
	public bool Handled;
	
	public KeyCommandEventArgs(PortableKeyModifiers modifiers, TextPosition key, bool isRepeat)
	{
		Modifiers = modifiers;
		Key = key;
		IsRepeat = isRepeat;
	}
}
