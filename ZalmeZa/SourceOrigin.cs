/// <summary>
/// Where a symbol lookup result came from.
/// </summary>
public class SourceOrigin
{
}
