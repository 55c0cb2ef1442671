/// <summary>
/// The base of the line tokenizers that customize how an editor shows a document's text.
/// </summary>
public class GenericEditorTextCustomizer
{
}
