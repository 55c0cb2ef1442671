namespace Dravidor.GUI.Portable.SmartTextEditors
{
	/// <summary>
	/// The path suggestions that a path completion offers: each names a file or a folder.
	/// </summary>
	public class SuggestionModel
	{
		public enum SuggestionKind
		{
			File,
			Directory,
		}

		public class SuggestionItem
		{
			public SuggestionKind Type;
			public string SchemaElement;
		}
	}
}
