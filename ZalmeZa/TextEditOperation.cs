/// <summary>
/// An insertion or removal applied to a channel session's text.
/// </summary>
public class TextEditOperation
{
}
