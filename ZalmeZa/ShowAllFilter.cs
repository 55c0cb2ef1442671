/// <summary>
/// A shared FilterBase instance that declares no members of its own.
/// </summary>
public class ShowAllFilter: FilterBase
{
    public static readonly ShowAllFilter Instance = new ShowAllFilter();
}
