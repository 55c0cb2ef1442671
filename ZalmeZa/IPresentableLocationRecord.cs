/// <summary>
/// A build message location or note that the build log lists.
/// </summary>
public interface IPresentableLocationRecord
{
}
