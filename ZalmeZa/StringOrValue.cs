/*
 * Holds either text or a value; the unused member stays null or default.
 */
using ZalmeZa.Tools;

public struct StringOrValue<T1>
{
	public string Text;
	public T1 Value;
	
	public StringOrValue(string text)
	{
		Text = text;
		Value = default(T1);
	}
	
	public StringOrValue(T1 value)
	{
		Text = null;
		Value = value;
	}
}
