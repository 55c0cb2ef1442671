/*
 * Keeps a list of named predicate filters that can be switched on and off, and reports whether a
 * value passes any enabled one. Every addition, clearing or toggle raises Changed and rewrites
 * Summary, so listeners and bindings see the same state. Each entry holds a reference to its
 * owning collection to report its toggles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Specialized;

public class FilterCollection<T1, T2> : NotifyPropertyChangedImpl, ICategoryBasedFilterCollection
{
	private readonly string _PluralCategoryName;
	private string _Summary;
	private List<FilterEntry> _Filters = new List<FilterEntry>();

	public FilterCollection(string pluralCategoryName = "types")
	{
		_PluralCategoryName = pluralCategoryName;
	}

	public event EventHandler Changed;

	private void FilterChangedInternal()
	{
		Changed?.Invoke(this, EventArgs.Empty);
		// Counts entries whose IsEnabled is not false, so a null state counts as enabled; three
		// filters with one switched off give "2/3 types" with the default name.
		Summary = string.Format("{0}/{1} {2}", Filters.Where(z => z.IsEnabled != false).Count(), _Filters.Count, _PluralCategoryName);
	}

	public ICategoryBasedFilter[] Filters => _Filters.ToArray();

	public string Summary { get => _Summary; private set { _Summary = value; OnPropertyChanged(nameof(Summary)); } }

	public virtual ZalmeZa.Editor.Suggestions.ICategoryFilterButton[] GlobalCommands => null;

	public void Clear()
	{
		_Filters.Clear();
		OnPropertyChanged(nameof(Filters));
		FilterChangedInternal();
	}

	public void Add(string name, T2 icon, Predicate<T1> filter)
	{
		_Filters.Add(new FilterEntry(this, name, icon, filter));
		OnPropertyChanged(nameof(Filters));
		FilterChangedInternal();
	}
	public void Add<T0>(string name, T2 icon, T0 val2, Func<T1, T0, bool> filter)
	{
		// Captures the extra value in a closure so that the stored predicate takes one argument.
		_Filters.Add(new FilterEntry(this, name, icon, val1 => filter(val1, val2)));
		OnPropertyChanged(nameof(Filters));
		FilterChangedInternal();
	}

	/// <summary>
	/// Returns true as soon as one enabled filter accepts the value; an enabled entry without a
	/// predicate accepts everything, and an empty collection matches nothing.
	/// </summary>
	public bool MatchesAny(T1 testedValue)
	{
		foreach (var f in _Filters)
			if (f.IsEnabled != false && (f.predicate?.Invoke(testedValue) ?? true))
				return true;
		return false;
	}

	private class FilterEntry : NotifyPropertyChangedImpl, ICategoryBasedFilter
	{
		private FilterCollection<T1, T2> _Owner;
		private T2 _Icon;

		public readonly Predicate<T1> predicate;
		private readonly string _Name;
		private readonly int _Indent;
		private bool? _IsEnabled = true;

		public FilterEntry(FilterCollection<T1, T2> owner, string name, T2 icon, Predicate<T1> filter)
		{
			_Owner = owner;
			_Name = name;
			_Icon = icon;
			predicate = filter;
		}

		public string Name => _Name;
		/// <summary>
		/// Setting null through this property switches the filter off.
		/// </summary>
		public bool? IsEnabled { get => _IsEnabled; set => SetEnabled(value == true, true); }
		public object Icon => _Icon;
		public int Indent => _Indent;

		public void SetEnabled(bool isEnabled, bool updateFilterPanel = false)
		{
			_IsEnabled = isEnabled;
			OnPropertyChanged(nameof(IsEnabled));
			_Owner.FilterChangedInternal();
		}
	}
}
