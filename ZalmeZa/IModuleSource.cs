/// <summary>
/// The module that a deserialized SymbolTable is attached to; it resolves the table's types.
/// </summary>
public interface IModuleSource : IRequestHandler
{
}
