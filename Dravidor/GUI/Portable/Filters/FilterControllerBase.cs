using System.ComponentModel;

namespace Dravidor.GUI.Portable.Filters
{
	/// <summary>
	/// The base of the filter controllers that a filter text box drives: setting TextFilter applies
	/// the filter and tells the listeners.
	/// </summary>
	public abstract class FilterControllerBase : IFilterController
	{
		string _TextFilter;

		protected FilterControllerBase(IFilterSuggestionManager suggestions)
		{
			Suggestions = suggestions;
		}

		public IFilterSuggestionManager Suggestions { get; }

		public string TextFilter
		{
			get => _TextFilter;
			set
			{
				_TextFilter = value;
				ApplyFilter();
				OnPropertyChanged(nameof(TextFilter));
			}
		}

		protected abstract void ApplyFilter();

		/// <summary>
		/// The text box records the suggestion itself; a controller may act on Enter beyond that.
		/// </summary>
		public virtual void OnEnterPressed()
		{
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
