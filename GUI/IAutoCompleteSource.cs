using System.ComponentModel;

public interface IAutoCompleteSource : INotifyPropertyChanged
{
	string EmptyText { get; }
	CompletionSuggestion[] FilteredSuggestions { get; }
	void ResetFilter();
	SuggestionResult ProcessKey(string text, int caret, TextChangeArgs args);
	/// <summary>
	/// Modifies the text and caret in place for a character typed while a suggestion is active.
	/// </summary>
	void InsertCharacter(ref string text, ref int caret, CompletionSuggestion suggestion, char ch);
}
