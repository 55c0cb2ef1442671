/// <summary>
/// The base of the filters that a tree selection is made with.
/// </summary>
public class FilterBase
{
}
