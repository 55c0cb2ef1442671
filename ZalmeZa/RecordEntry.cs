/// <summary>
/// One entry of a record.
/// </summary>
public class RecordEntry
{
}
