using System;

/// <summary>
/// The arguments of a pipeline change.
/// </summary>
public class PipelineEventArgs : EventArgs
{
}
