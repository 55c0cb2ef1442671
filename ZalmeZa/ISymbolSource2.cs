/// <summary>
/// A source of symbols, such as a loaded module.
/// </summary>
public interface ISymbolSource2
{
}
