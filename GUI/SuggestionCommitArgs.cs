/*
 * Arguments for SuggestionCommitted: the inserted suggestion and the character that triggered the
 * commit, or '\0' when there was none.
 */
using System;
using System.Windows;
using System.Windows.Controls;

public class SuggestionCommitArgs : EventArgs
{
	public readonly CompletionSuggestion Suggestion;
	public readonly char CommitChar;

	public SuggestionCommitArgs(CompletionSuggestion suggestion, char commitChar)
	{
		this.Suggestion = suggestion;
		this.CommitChar = commitChar;
	}
}
