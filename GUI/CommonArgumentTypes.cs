/*
 * Event-argument types for the completion editor; setting Handled in PreviewKeyArgs tells
 * SmartTextBox that a subscriber consumed the key.
 */
using Dravidor.ObjectSystem.Keyboard;
using System;

public class PreviewKeyArgs : EventArgs
{
	public PortableKeyCode KeyCode;
	public bool Handled;
}

public class CommitRequestArgs : EventArgs
{
	public PortableKeyCode Key;
	public bool IsDoubleClick;
}

public class SuggestionUpdateArgs : EventArgs
{
	public SuggestionResult Update;
}
