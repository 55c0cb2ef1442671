/*
 * Holds small types shared by trace event sources. TraceEventSource is an abstract base that keeps
 * a schema, a source file record, that record's index and flags, and counters that only derived
 * classes can set. AddressRange tests whether an address falls inside a module's half-open range.
 * EventNavigationState holds the previously shown event and raises a change notification only when
 * a different event is assigned.
 */
using System.Linq.Expressions;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.FileFormats.TraceFiles;

public abstract class TraceEventSource
{
    readonly IStyleApplier _schema;
    protected readonly SourceFileRecord sourceFile;
    protected readonly int sourceIndex;
    protected readonly int flags;
    int _eventCount;
    long _dataCollected;
    Postprocessor[] _postprocessors;

    public IStyleApplier Schema => _schema;
    public SourceFileRecord SourceFileObject => sourceFile;

    public int EventCount
    {
        get { return _eventCount; }
        protected set { _eventCount = value; }
    }

    public long DataCollected
    {
        get { return _dataCollected; }
        protected set { _dataCollected = value; }
    }

    public Postprocessor[] Postprocessors
    {
        get { return _postprocessors; }
        protected set { _postprocessors = value; }
    }

    public TraceEventSource(int flags, IStyleApplier schema, SourceFileRecord sourceFile, int sourceIndex)
    {
        this.flags = flags;
        _schema = schema;
        this.sourceFile = sourceFile;
        this.sourceIndex = sourceIndex;
    }
}
public struct AddressRange
{
    public string ModuleName;
    public ulong BaseAddress;
    public uint Size;

    public AddressRange(string moduleName, ulong baseAddress, uint size)
    {
        ModuleName = moduleName;
        BaseAddress = baseAddress;
        Size = size;
    }

    public override string ToString()
    {
        return string.Format("{0}@0x{1:x8}", ModuleName, BaseAddress);
    }

    /// <summary>
    /// The range is half-open: with BaseAddress 0x1000 and Size 0x10, 0x100F is inside and 0x1010
    /// is not.
    /// </summary>
    public bool Contains(ulong p)
    {
        return p >= BaseAddress && p < BaseAddress + Size;
    }
}

public class EventNavigationState : NotifyPropertyChangedImpl
{
    private ITraceEvent _previousShownEvent;
    public ITraceEvent PreviousShownEvent
    {
        get { return this._previousShownEvent; }
        set
        {
            // The == here compares interface references, so assigning the event already held
            // raises no notification.
            if (value == this._previousShownEvent) return;
            this._previousShownEvent = value;
            OnPropertyChanged(nameof(PreviousShownEvent));
        }
    }
}
