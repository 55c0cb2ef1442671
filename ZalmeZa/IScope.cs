/// <summary>
/// The scope that an expression context is evaluated in.
/// </summary>
public interface IScope
{
}
