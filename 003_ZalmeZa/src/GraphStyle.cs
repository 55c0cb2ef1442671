/// <summary>
/// The style that a graph record is drawn with.
/// </summary>
public class GraphStyle
{
}
