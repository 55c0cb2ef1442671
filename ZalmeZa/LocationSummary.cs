/// <summary>
/// The summary of a debug location.
/// </summary>
public class LocationSummary
{
}
