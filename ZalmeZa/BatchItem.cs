/// <summary>
/// One item of a batch that is read at once.
/// </summary>
public class BatchItem
{
}
