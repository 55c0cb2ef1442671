/// <summary>
/// Immutable key and label pair whose ToString returns the label for display.
/// </summary>
public class DisplayPair
{
	public readonly string Key;
	public readonly string Label;
	public DisplayPair(string key, string label)
	{
		Key = key;
		Label = label;
	}

	public override string ToString()
	{
		return Label;
	}
}
