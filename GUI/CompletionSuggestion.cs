/// <summary>
/// Base suggestion; ToString returns Label, so a list without templates shows the label.
/// </summary>
public class CompletionSuggestion
{
	public string Label { get; set; }
	public string InsertText { get; set; }
	public System.Enum Icon { get; set; }
	public override string ToString() => Label;
}
