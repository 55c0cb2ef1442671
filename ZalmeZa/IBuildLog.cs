/// <summary>
/// A build's log.
/// </summary>
public interface IBuildLog
{
}
