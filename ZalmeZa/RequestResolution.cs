/// <summary>
/// What a request resolver decided for an observer.
/// </summary>
public class RequestResolution
{
}
