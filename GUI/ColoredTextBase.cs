/// <summary>
/// A message whose text a filter can highlight (ColoredTextEntry).
/// </summary>
public abstract class ColoredTextBase
{
	public string Message { get; }

	protected ColoredTextBase(string message)
	{
		Message = message;
	}
}
