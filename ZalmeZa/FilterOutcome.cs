using System;

/// <summary>
/// Result of applying one filter to one node, with access flags that steer expansion and child
/// loading.
/// </summary>
public struct FilterOutcome
{
    public readonly StatusCode Result;
    public AccessFlags2 Flags;

    public FilterOutcome(StatusCode result, AccessFlags2 flags = AccessFlags2.None)
    {
        Result = result;
        Flags = flags;
    }

    public static FilterOutcome FromResult(StatusCode result)
        => new FilterOutcome(result, AccessFlags2.None);
}
