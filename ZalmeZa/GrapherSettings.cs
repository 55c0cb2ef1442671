/// <summary>
/// The settings of a graph view that a sheet applies to its graphers; a grapher is shown while it has settings.
/// </summary>
public class GrapherSettings
{
}
