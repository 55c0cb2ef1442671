/// <summary>
/// The module that a symbol table belongs to; it resolves the table's type references.
/// </summary>
public interface IModuleSource : IRequestHandler
{
}
