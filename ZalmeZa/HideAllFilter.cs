/// <summary>
/// A shared FilterBase instance that adds no members of its own.
/// </summary>
public class HideAllFilter: FilterBase
{
    public static readonly HideAllFilter Instance = new HideAllFilter();
}
