/// <summary>
/// The completions an editor session offers at a position; the default value offers none.
/// </summary>
public struct CompletionResult<T>
{
	public T[] Items;
}

public class CompletionItem
{
	public string Text { get; private set; }
	public string DisplayText { get; private set; }

	public void SetText(string text) => Text = text;

	public void SetDisplayText(string text) => DisplayText = text;
}

public interface ICodeAnalyzer
{
}
