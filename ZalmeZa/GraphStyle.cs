/// <summary>
/// The style that a graph record is drawn with; an XML source of style settings is one.
/// </summary>
public interface GraphStyle
{
}
