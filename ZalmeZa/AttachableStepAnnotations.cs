using ZalmeZa.Debugging.Tracing.Annotations;

/// <summary>
/// Annotation payload attached to one tracked event during AI execution.
/// </summary>
public record struct AttachableStepAnnotations(AIControlStepSummary[] ControlSteps, AIToolCallSummary[] ToolCalls);
