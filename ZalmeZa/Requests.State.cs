using System;

/// <summary>
/// Base for execution requests; the request kind is told by subtype.
/// </summary>
public class ExecutionCommand
{
    public class ContinueCommand : ExecutionCommand
    {
        public int ThreadId; //Continue execution for the specified thread (if possible).
        public Boolean? SingleThread; //If set, all other suspended threads are not resumed.
        /// <summary>
        /// IsReverse is a plain bool, so it defaults to forward execution.
        /// </summary>
        public Boolean IsReverse;
        public override string ToString() => $"Continue(threadId={ThreadId}, isReverse={IsReverse})";
    }

    public class StepCommand : ExecutionCommand
    {
        public int ThreadId;
        public Boolean? SingleThread; //If true, all other suspended threads are not resumed.
        public StepKind Kind;
        public SteppingGranularity? Granularity;
        /// <summary>
        /// TargetId is nullable; it selects a step target only when set.
        /// </summary>
        public int? TargetId;
        public override string ToString() => $"Step(kind={Kind}, threadId={ThreadId})";
    }

    /// <summary>
    /// Kept in declared order; the numeric values are explicit.
    /// </summary>
    public enum SteppingGranularity
    {
        Statement = 0,
        Line = 1,
        Instruction = 2,
    }

    public enum StepKind
    {
        Over = 0,
        Into = 1,
        Out = 2,
        Back = 3,
    }
}
