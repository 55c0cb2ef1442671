/// <summary>
/// Describes a query.
/// </summary>
public class QueryDescriptor
{
}
