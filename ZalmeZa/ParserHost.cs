/// <summary>
/// Holds a Flags2 context set at construction and reassignable afterwards.
/// </summary>
public sealed class ParserHost
{
    public Flags2 Context;

    public ParserHost(Flags2 context)
    {
        Context = context;
    }
}
