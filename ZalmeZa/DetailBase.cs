/// <summary>
/// A detail of a watched value that is shown as text, such as the full text of a long string.
/// </summary>
public interface DetailBase : IProvider<string>
{
}
