/// <summary>
/// What a diff change keeps of the lines it shows.
/// </summary>
public class LineCache
{
}
