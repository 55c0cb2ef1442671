/*
 * Edit reason for typed text: a single typed character, or any line break normalized to '\n',
 * becomes the Separator; other text leaves it null.
 */
using ZalmeZa.Editor.Coordinates;

public class TypedTextRequestor : IEnabledItem, IEditRequestor, IDelimitedToken
{
	public static readonly TypedTextRequestor Default = new TypedTextRequestor(null);
	public TypedTextRequestor(string text = null)
	{
		if (text == "\n" || text == "\r\n" || text == "\r")
		{
			_header = '\n';
			return;
		}
		if (text?.Length == 1)
			_header = text[0];
	}
	readonly char? _header;
	public bool IsEnabled => true;
	public char? Separator => _header;
}
