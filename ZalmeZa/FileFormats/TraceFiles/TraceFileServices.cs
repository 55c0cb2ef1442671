/// <summary>
/// Offers two event-filter factory variants, one holding an array snapshot of tracepoint groups
/// (null when given null) and one holding nothing, plus a warning record that displays as its
/// Message.
/// </summary>
public abstract class EventFilterFactory
{
    public class ArrayBacked : EventFilterFactory
    {
        public ITracepointGroup[] Items;

        public ArrayBacked(System.Collections.Generic.IEnumerable<ITracepointGroup> items)
        {
            Items = items != null ? System.Linq.Enumerable.ToArray(items) : null;
        }
    }

    public class Empty : EventFilterFactory
    {
        public Empty()
        {
        }
    }
}

namespace ZalmeZa.FileFormats.TraceFiles
{
    public class LowLevelTraceWarning
    {
        public string Message;
        public string HelpURL;

        public override string ToString()
        {
            return Message;
        }
    }
}
