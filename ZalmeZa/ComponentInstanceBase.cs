/// <summary>
/// The base of the lazily created component instances of a ComponentRegistry.
/// </summary>
public abstract class ComponentInstanceBase
{
}
