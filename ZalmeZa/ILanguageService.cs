/// <summary>
/// The base of the language services that outline a document.
/// </summary>
public interface ILanguageService
{
}
