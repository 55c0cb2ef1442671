/// <summary>
/// Why the selected outline node changed.
/// </summary>
public class NodeChangeArgsBase
{
}
