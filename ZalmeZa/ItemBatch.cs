/// <summary>
/// A batch of items handed to a batch handler.
/// </summary>
public class ItemBatch
{
}
