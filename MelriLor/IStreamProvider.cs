/// <summary>
/// Lets callers obtain a Stream from an implementation that decides how to open it.
/// </summary>
public interface IPipeStreamProvider
{
    System.IO.Stream OpenStream();
}
