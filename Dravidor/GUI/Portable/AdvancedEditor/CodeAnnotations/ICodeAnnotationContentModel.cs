namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
	/// <summary>
	/// The model that a trailing code annotation shows. Written from its one user,
	/// TrailingCodeAnnotationContent, which reads no member of it.
	/// </summary>
	public interface ICodeAnnotationContentModel
	{
	}

	/// <summary>
	/// A trailing annotation model that handles a click on its content.
	/// </summary>
	public interface IClickableAnnotationModel : ICodeAnnotationContentModel
	{
		void OnClick();
	}
}
