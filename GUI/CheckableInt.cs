/*
 * Holds an integer with a check flag: Value reads DefaultValue while unchecked and DisplayValue
 * while checked. SetValue maps the default back to "unchecked" and any other number to "checked".
 * Each setter raises PropertyChanged and then the optional callback, unless a SetValue call asked
 * to suppress callbacks.
 */
using System;

using MeldeTia.Tools;

/// <summary>
/// An integer value paired with a check box: when unchecked, the value is the default one.
/// </summary>
public class CheckableInt : NotifyPropertyChangedImpl
{
	public readonly int DefaultValue;
	private readonly Action<CheckableInt> _onChanged;
	/// <summary>
	/// This is a counter rather than a flag, so nested suppressed SetValue calls restore the
	/// earlier state. While it is above zero, RaiseOnChanged does nothing.
	/// </summary>
	int _dontCallOnChangedCount;

	public CheckableInt(int unset = 0)
		: this(null, unset, unset)
	{
	}

	public CheckableInt(int unset, int display)
		: this(null, unset, display)
	{
	}

	public CheckableInt(Action<CheckableInt> onChanged, int unset = 0, int displayValue = 0)
	{
		// Assigning DisplayValue here runs RaiseOnChanged while _onChanged is still null, so no
		// callback fires during construction.
		DefaultValue = unset;
		DisplayValue = displayValue;
		_onChanged = onChanged;
	}

	void RaiseOnChanged()
	{
		if (_dontCallOnChangedCount == 0 && _onChanged != null)
			_onChanged(this);
	}

	public void SetValue(int value, bool dontCallOnChanged)
	{
		if (dontCallOnChanged)
			_dontCallOnChangedCount++;
		try
		{
			// With DefaultValue 0, SetValue(0) only unchecks and keeps the old DisplayValue, so
			// re-checking shows that number again. SetValue(7) checks and displays 7.
			if (value == DefaultValue)
				IsChecked = false;
			else
			{
				IsChecked = true;
				DisplayValue = value;
			}
			// One unsuppressed SetValue can invoke the callback more than once: from IsChecked,
			// from DisplayValue and again here.
			RaiseOnChanged();
		}
		finally
		{
			if (dontCallOnChanged)
				_dontCallOnChangedCount--;
		}
	}

	public int Value
	{
		get
		{
			if (!IsChecked)
				return DefaultValue;
			return DisplayValue;
		}
		set { SetValue(value, false); }
	}

	private bool _isChecked;
	public bool IsChecked
	{
		get { return _isChecked; }
		set
		{
			_isChecked = value;
			OnPropertyChanged("IsChecked");
			RaiseOnChanged();
		}
	}

	private int _displayValue;
	public int DisplayValue { get { return _displayValue; } set { _displayValue = value; OnPropertyChanged("DisplayValue"); RaiseOnChanged(); } }
}
