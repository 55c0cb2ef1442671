/*
 * Describes a lexed token as a typed half-open span from Start to End, with mutable state, mode
 * and nesting attached after construction.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using MeldeTia.Tools;

public struct LexToken
{
	public readonly IPresentable Type;
	public readonly int Start;
	public readonly int End;
	public Permission State;
	public MessageKind2 Mode;
	public int Nesting;
	
	public LexToken(IPresentable type, int start, int end, string text)
	{
		Type = type;
		Start = start;
		End = end;
		State = Permission.None;
		Mode = MessageKind2.None;
		Nesting = 0;
		// A zero-length token is allowed; only an end before the start throws.
		if (end < Start)
		{
			throw new ArgumentException("Invalid token length");
		}
	}
	
	public LexToken CopyWith(int start, int end, string text)
	{
		// Keeps type, mode, nesting and state and moves only the span.
		return new LexToken(Type, start, end, text) {Mode = Mode, Nesting = Nesting, State = State};
	}
	
	public int Length => End - Start;
	
	public string GetText(string source)
	{
		return source.Substring(Start, Length);
	}
	
	public override string ToString()
	{
		return string.Format("[{0}..{1}, type={2}]", Start, End, Type);
	}
	
	/// <summary>
	/// The end is passed as End - 1, so a token spanning 4..7 yields 6, its last character.
	/// </summary>
	public ScanState ToSourceSpan()
	{
		return new ScanState(Nesting, Start, End - 1);
	}
}
