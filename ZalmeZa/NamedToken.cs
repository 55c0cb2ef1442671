/// <summary>Selectable item with a key and a display text</summary>
public struct NamedToken
{
	/// <summary>Key</summary>
	public readonly string Key;
	/// <summary>Display text</summary>
	public readonly string Text;
	/// <summary>True if the item is selected</summary>
	public bool IsSelected;

	/// <summary>Construct</summary>
	public NamedToken(string key, string text)
	{
		// Items always start unselected.
		IsSelected = false;
		Key = key;
		Text = text;
	}

	/// <summary>Display text</summary>
	public override string ToString()
	{
		return Text;
	}
}

/// <summary>Named value with a unit</summary>
public struct TaggedValue
{
	/// <summary>Name</summary>
	public readonly string Name;
	/// <summary>Unit</summary>
	public readonly string Unit;
	/// <summary>Value</summary>
	public readonly object Value;

	/// <summary>Construct</summary>
	public TaggedValue(string name, string unit, object value)
	{
		Name = name;
		Unit = unit;
		Value = value;
	}

	/// <summary>Name</summary>
	public override string ToString()
	{
		return Name;
	}
}
