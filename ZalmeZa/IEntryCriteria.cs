/// <summary>
/// The kind that an entry is matched against.
/// </summary>
public interface IEntryCriteria
{
}
