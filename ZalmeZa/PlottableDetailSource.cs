/// <summary>
/// A detail of a watched value that plots it over time.
/// </summary>
public interface PlottableDetailSource : ILabeledItem2
{
}
