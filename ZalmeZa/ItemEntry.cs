/// <summary>
/// One entry of an ItemHolder.
/// </summary>
public class ItemEntry
{
}
