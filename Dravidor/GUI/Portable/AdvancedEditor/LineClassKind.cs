namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The line ending or indentation that the editor's status tray asks the document to use; None
	/// asks for no change of kind.
	/// </summary>
	public enum LineClassKind
	{
		None,
		CRLF,
		LF,
		Tab,
		Space,
	}
}
