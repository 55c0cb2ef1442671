/*
 * Holds a string with a check flag: Value is Text while checked and null otherwise. SetText treats
 * null or empty input as "unchecked" and restores DefaultText. Setters raise PropertyChanged and
 * the optional callback, and a counter lets SetText suppress callbacks.
 */
using System;

using MeldeTia.Tools;

/// <summary>
/// A text value paired with a check box: when unchecked, the value is null.
/// </summary>
public class CheckableText : NotifyPropertyChangedImpl
{
	public readonly string DefaultText;
	private readonly Action<CheckableText> _onChanged;
	int _dontCallOnChangedCount;

	public CheckableText(string implicitValue = null)
	{
		// The chained constructor runs this line before _onChanged is assigned, so setting Text
		// here triggers no callback.
		DefaultText = Text = implicitValue;
	}

	public CheckableText(Action<CheckableText> onChanged, string implicitValue = null) : this(implicitValue)
	{
		_onChanged = onChanged;
	}

	void RaiseOnChanged()
	{
		if (_dontCallOnChangedCount == 0 && _onChanged != null)
			_onChanged(this);
	}

	public void SetText(string value, bool dontCallOnChanged)
	{
		if (dontCallOnChanged)
			_dontCallOnChangedCount++;
		try
		{
			// SetText("") unchecks, puts DefaultText back and makes Value null. SetText("abc")
			// checks and makes Value "abc".
			if (string.IsNullOrEmpty(value))
			{
				IsChecked = false;
				Text = DefaultText;
			}
			else
			{
				IsChecked = true;
				Text = value;
			}
			RaiseOnChanged();
		}
		finally
		{
			if (dontCallOnChanged)
				_dontCallOnChangedCount--;
		}
	}

	public string Value
	{
		get { return IsChecked ? Text : null; }
		set { SetText(value, false); }
	}

	private bool _isChecked;
	public bool IsChecked { get { return _isChecked; } set { _isChecked = value; OnPropertyChanged("IsChecked"); RaiseOnChanged(); } }

	private string _text;
	public string Text { get { return _text; } set { _text = value; OnPropertyChanged("Text"); RaiseOnChanged(); } }
}
