/// <summary>
/// The mode of a project.
/// </summary>
public class ProjectMode
{
}
