/*
 * Wraps one tracepoint frame for tree display, exposing it unchanged as RootNode; the frame is
 * fixed at construction.
 */
using System.ComponentModel;
using ZalmeZa.Debugging.Tracing;
using MeldeTia.Tools;

public class TracepointItem : NotifyPropertyChangedImpl, ITreeNodeProvider, ISelectable, INotifyPropertyChanged
{
    readonly IFrameInfo _tracepoint;

    public IFrameInfo RootNode 
    {
        get{ return _tracepoint; }
    }

    public TracepointItem(IFrameInfo tracepoint)
    {
        _tracepoint = tracepoint;
    }
}
