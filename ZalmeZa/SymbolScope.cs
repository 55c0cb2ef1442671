/// <summary>
/// The scope of a symbol that a document reference names.
/// </summary>
public class SymbolScope
{
}
