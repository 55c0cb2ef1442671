using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Filters;

/// <summary>
/// Keeps the full item array and a filtered view. TMaster must convert to TFiltered, so OfType
/// keeps every item that survives the filter.
/// </summary>
public class FilterableCollection<TMaster, TFiltered> : TextFilterBase, IFilterableLinearCollection<TFiltered>, IFilterController, INotifyPropertyChanged where TMaster : TFiltered
{
	TMaster[] _MasterItems;
	TFiltered[] _FilteredItems;
	Func<TMaster, ITextFilter, bool> _Predicate;

	public FilterableCollection(Func<TMaster, ITextFilter, bool> predicate, IFilterSuggestionManager collection = null) : base(collection)
	{
		_Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
	}

	public void SetItems(IEnumerable<TMaster> items)
	{
		_MasterItems = items.EnsureNotNull().ToArray();
		Refresh();
	}

	/// <summary>
	/// Sorts ALL items in the collection.
	/// </summary>
	/// <param name="comparer"></param>
	public void Sort2(Comparison<TMaster> comparer)
	{
		// Sorts the full item array, not only the filtered view; the filter is applied again
		// afterwards.
		var l = _MasterItems?.ToList();
		l?.Sort(comparer);
		_MasterItems = l?.ToArray();
		Refresh();
	}
	public void Refresh()
	{
		ApplyFilter(CurrentFilter);
	}

	Predicate<TMaster> _AdditionalPredicate;

	/// <summary>
	/// This allows one to apply externally specified filtering criteria
	/// BEFORE the filter expression. Setting it normally triggers the
	/// immediate filtering process.
	/// </summary>
	public Predicate<TMaster> CustomFilter
	{
		get => _AdditionalPredicate;
		set
		{
			_AdditionalPredicate = value;
			Refresh();
		}
	}

	protected override void ApplyFilter()
	{
		base.ApplyFilter();
		Refresh();
	}

	void ApplyFilter(ITextFilter filter)
	{
		// With no filters set, the filtered view holds every item without calling the predicate.
		if (filter == null && _AdditionalPredicate == null)
			FilteredItems = _MasterItems?.OfType<TFiltered>().ToArray();
		else
			FilteredItems = _MasterItems?.Where(i => FilterPredicate(i, filter)).OfType<TFiltered>().ToArray();
	}

	/// <summary>
	/// The external predicate runs first; the text predicate is called only when a text filter
	/// exists.
	/// </summary>
	private bool FilterPredicate(TMaster i, ITextFilter filter)
	{
		//First - applying externally assigned filter
		if (_AdditionalPredicate?.Invoke(i) == false)
			return false;
		//Second - applying manual filter settings
		if (filter != null)
			if (_Predicate?.Invoke(i, filter) == false)
				return false;
		return true;
	}

	public TFiltered[] FilteredItems
	{
		get => _FilteredItems;
		private set
		{
			_FilteredItems = value;
			OnPropertyChanged(nameof(FilteredItems));
		}
	}
}
