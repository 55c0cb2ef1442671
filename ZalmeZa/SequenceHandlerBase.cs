/// <summary>
/// Abstract base holding handler and fallback token arrays plus a capacity, all fixed at
/// construction. Subclasses implement the index-based Resolve and Dispatch.
/// </summary>
public abstract class SequenceHandlerBase 
{
    public readonly LexToken[] Handlers, Fallbacks;
    public readonly int Capacity;
    public abstract ITextAnchor Resolve(int index, SelectionMode mode, IFixedAnchorAnnotation annotation);
    public abstract void Dispatch(int index, ISessionManager manager, params IIndexedNode[] nodes);
    public SequenceHandlerBase(LexToken[] handlers, LexToken[] fallbacks, int capacity)
    {
    Handlers = handlers;
    Fallbacks = fallbacks;
    Capacity = capacity;
    }
}
