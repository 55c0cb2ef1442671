/// <summary>
/// An editing scope in a document; the drivers here give none.
/// </summary>
public class ScopeInfo
{
}
