/// <summary>
/// The outermost scope of a scope tree.
/// </summary>
public class RootScope
{
}
