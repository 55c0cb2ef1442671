/*
 * Groups one checkable item per value. Checking an item makes the group uncheck all the others and
 * raise SelectionChanged. Selected returns the value of the first checked item, and setting it
 * checks the matching item.
 */
using System;
using System.Collections.Generic;

using MeldeTia.Tools;

/// <summary>
/// Represents an enumerated option with selected and a non-selected state.
/// </summary>
public class RadioGroup<T1>
{
	private readonly RadioItem[] _items;

	public RadioItem[] Items { get { return _items; } }

	public event Action<object, T1> SelectionChanged;

	public T1 Selected
	{
		get
		{
			foreach (var item in Items)
				if (item.IsChecked)
					return item.Value;
			// When no item is checked, Selected returns default(T1).
			return default(T1);
		}
		set
		{
			// Setting a value that matches no item unchecks every item and raises no
			// SelectionChanged.
			foreach (var item in Items)
				item.IsChecked = EqualityComparer<T1>.Default.Equals(item.Value, value);
		}
	}

	void RaiseItemChecked(RadioItem item)
	{
		foreach (var other in Items)
		{
			// Unchecking does not call back into the group, because only a change to true reaches
			// RaiseItemChecked.
			if (other != item)
				other.IsChecked = false;
		}
		if (SelectionChanged != null)
			SelectionChanged(this, item.Value);
	}

	public RadioGroup(T1[] kinds, T1 defaultKind)
	{
		_items = new RadioItem[kinds.Length];
		for (int i = 0; i < kinds.Length; i++)
		{
			// _isChecked is set directly, so construction raises no events. If defaultKind appears
			// twice, both items start checked and Selected returns the first.
			Items[i] = new RadioItem(this, kinds[i], EqualityComparer<T1>.Default.Equals(kinds[i], defaultKind));
		}
	}

	public class RadioItem : NotifyPropertyChangedImpl, ICheckableValue
	{
		private readonly RadioGroup<T1> _parent;
		private bool _isChecked;
		private readonly T1 _value;
		public T1 Value { get { return _value; } }
		object ICheckableValue.Value { get { return Value; } }
		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				// The equality guard means re-checking an already checked item raises nothing.
				if (_isChecked == value)
					return;
				_isChecked = value;
				// The group's handling (unchecking the others and SelectionChanged) runs before
				// this item's own PropertyChanged.
				if (value)
					_parent.RaiseItemChecked(this);
				OnPropertyChanged("IsChecked");
			}
		}
		public RadioItem(RadioGroup<T1> parent, T1 value, bool isChecked)
		{
			_parent = parent;
			_value = value;
			_isChecked = isChecked;
		}
	}
}
