/// <summary>
/// The completions an editor session offers at a position; the default value offers none.
/// </summary>
public struct CompletionResult<T>
{
	public T[] Items;
}

public class CompletionItem
{
}

public interface ICodeAnalyzer
{
}
