/// <summary>
/// Groups a Weekday owner with a text label and an integer priority.
/// </summary>
public struct LabeledItem
{
	public Weekday Owner;
	public string Label;
	public int Priority;

	public LabeledItem(Weekday owner, string label, int priority)
	{
		Owner = owner;
		Label = label;
		Priority = priority;
	}
}
