using System;

/// <summary>
/// Result of applying one filter to one node, with flags that steer expansion and child
/// loading.
/// </summary>
public struct FilterOutcome
{
    public readonly StatusCode Result;
    public FilterOutcomeFlags Flags;

    public FilterOutcome(StatusCode result, FilterOutcomeFlags flags = FilterOutcomeFlags.None)
    {
        Result = result;
        Flags = flags;
    }

    public static FilterOutcome FromResult(StatusCode result)
        => new FilterOutcome(result, FilterOutcomeFlags.None);
}
