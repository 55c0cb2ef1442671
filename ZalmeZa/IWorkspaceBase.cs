/// <summary>
/// The base of the workspaces; it adds no members of its own.
/// </summary>
public interface IWorkspaceBase
{
}
