namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// One element of a clickable code annotation: a text or a glyph.
	/// </summary>
	public interface IUniversalCodeAnnotationElement
	{
	}
}
