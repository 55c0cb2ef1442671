/*
 * Holds the state of one key press during completion: editor, caret coordinates, typed word and
 * character, and an index into the completion set's items. CurrentItem looks that index up through
 * TryGet, while ActiveItem gives it only when IsActive is set. Subclasses define how a character
 * is committed and text inserted.
 */
using System;
using System.Windows.Controls;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;

public abstract class KeyInputContext
{
	private readonly SourceCoordinates coordinates;
	private readonly CompletionSet completionSet;
	public readonly ITextEditor Editor;
	public readonly string Word;
	public int Index;
	public bool IsActive;
	public readonly char Character;
	public string SelectedText;
	
	public abstract void CommitChar(char character);
	
	public abstract void InsertText(object content, SourceRange range, bool select);
	
	public KeyInputContext(CompletionSet completionSet, ITextEditor editor, SourceCoordinates coordinates, string word, int index, bool isActive, char character)
	{
		this.completionSet = completionSet;
		Editor = editor;
		this.coordinates = coordinates;
		Word = word;
		Index = index;
		IsActive = isActive;
		Character = character;
	}
	
	public SourceCoordinates Coordinates => coordinates;
	
	public IRecordInfo CurrentItem => completionSet.Items.TryGet(Index);
	
	public IRecordInfo ActiveItem
	{
		get
		{
			if (!IsActive)
			{
				return null;
			}
			
			return CurrentItem;
		}
	}
}
