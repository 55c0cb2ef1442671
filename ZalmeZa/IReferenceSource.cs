/// <summary>
/// The source that a located reference names instead of an index.
/// </summary>
public interface IReferenceSource
{
}
