/*
 * Event data pairing an OutputKind with ContextFlags, raised by LogicalVisualBinding when its
 * positions change.
 */
using System;

#region Datatypes for event args
public class ChangedEventArgs : EventArgs
{
    public readonly OutputKind Kind;
    public readonly ContextFlags Reason;
    public ChangedEventArgs(OutputKind kind, ContextFlags reason)
    {
        this.Kind=kind;
        this.Reason=reason;
    }
}
#endregion
