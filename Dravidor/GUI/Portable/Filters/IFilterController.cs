/*
 * Declares a text filter controller that raises property changes, reacts to Enter, and exposes a
 * suggestion manager holding suggested filters and an auto-add timeout.
 */
using System.ComponentModel;

namespace Dravidor.GUI.Portable.Filters
{
	public interface IFilterSuggestionManager : INotifyPropertyChanged
	{
		int AutoAddTimeout { get; }
		string[] SuggestedFilters { get; }
		/// <summary>
		/// Each added suggestion carries its reason: a time threshold or Return pressed.
		/// </summary>
		void AddSuggestion(string filter, SuggestionAddReason reason);
		void RemoveSuggestion(string filter);
	}

	public interface IFilterController : INotifyPropertyChanged
	{
		string TextFilter { get; set; }
		void OnEnterPressed();
		IFilterSuggestionManager Suggestions { get; }
	}
}
