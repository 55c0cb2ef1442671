/// <summary>
/// The attributes of an editor line.
/// </summary>
public class LineAttributes
{
}
