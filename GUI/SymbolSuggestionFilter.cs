/*
 * An autocomplete source that narrows a fixed list of completion suggestions to those whose
 * InsertText or Label matches the typed text. ProcessKey rebuilds FilteredSuggestions on each
 * call, which raises its change notification. InsertCharacter replaces the whole value with the
 * chosen suggestion's InsertText.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;

public class SymbolSuggestionFilter : NotifyPropertyChangedImpl, IAutoCompleteSource
{
    private CompletionSuggestion[] _FilteredSuggestions;
    private List<CompletionSuggestion> _AllSuggestions;
    public string EmptyText => "No symbols match the entered name";

    public SymbolSuggestionFilter(List<CompletionSuggestion> candidateSuggestions)
    {
        _AllSuggestions = candidateSuggestions;
    }

    public CompletionSuggestion[] FilteredSuggestions
    {
        get { return _FilteredSuggestions; }
        set
        {
            // Empty results are stored as null, so consumers see null rather than an empty array;
            // an empty candidate list also ends up as null.
            if (value != null && value.Length == 0)
                value = null;
            _FilteredSuggestions = value;
            OnPropertyChanged(nameof(FilteredSuggestions));
        }
    }

    public void ResetFilter()
    {
    }

    public void InsertCharacter(ref string value, ref int cursorPosition, CompletionSuggestion suggestion, char commitChar)
    {
        // A null InsertText leaves the value and the caret unchanged; otherwise the caret moves to
        // the end of the inserted text.
        if (suggestion.InsertText != null)
        {
            value = suggestion.InsertText;
            cursorPosition = value.Length;
        }
    }

    public SuggestionResult ProcessKey(string text, int cursorPosition, TextChangeArgs change)
    {
        if (string.IsNullOrEmpty(text) || (_AllSuggestions == null))
        {
            FilteredSuggestions = _AllSuggestions?.ToArray();
            return new SuggestionResult();
        }

        // Prefix matches are listed before substring matches. StartsWith here is case-sensitive
        // while IndexOf ignores case, so for the text "main", "MainLoop" fails the prefix test but
        // matches at index 0 and lands in the contains list.
        List<CompletionSuggestion> prefixMatchingItems = new List<CompletionSuggestion>();
        List<CompletionSuggestion> containsMatchingItems = new List<CompletionSuggestion>();

        foreach (var suggestion in _AllSuggestions)
        {
            string display = suggestion.InsertText ?? "";
            string details = suggestion.Label ?? "";
            if (display.StartsWith(text) || details.StartsWith(text))
                prefixMatchingItems.Add(suggestion);
            else if (display.IndexOf(text, System.StringComparison.InvariantCultureIgnoreCase) != -1 || details.IndexOf(text, System.StringComparison.InvariantCultureIgnoreCase) != -1)
                containsMatchingItems.Add(suggestion);
        }

        FilteredSuggestions = prefixMatchingItems.Concat(containsMatchingItems).ToArray();
        // Handled is true only when at least one prefix match exists.
        return new SuggestionResult() { Handled = prefixMatchingItems.Count > 0, CaretOffset = 0 };
    }
}
