/// <summary>
/// The base of what can be refreshed; it adds no members of its own.
/// </summary>
public interface IRefreshTarget
{
}
