using System;

/// <summary>
/// Argument shapes for debug protocol requests; nullable members mean the value is optional.
/// </summary>
public static class RequestArguments
{
    public struct InitializeArguments
    {
        public String AdapterId; //The ID of the debug adapter.
        public String ClientId; //The ID of the client using this adapter.
        public String PathFormat; //The path format used by the client. Values: 'path' or 'uri'.
        public String Locale; //The ISO-639 locale of the client using this adapter, e.g. en-US or de-CH.
        public override string ToString() => $"AdapterID: {AdapterId}";
    }

    public struct LaunchArguments
    {
        public Boolean? NoDebug; //If true, the program is launched without enabling debugging.
        public Boolean? StopOnEntry; //Automatically stop target after launch.
        public String Program; //The program that the adapter launches.
        public override string ToString() => $"StopOnEntry: {StopOnEntry}";
    }

    /// <summary>
    /// ToString reads Source.Path directly; SourceInfo is a struct, so this never fails on null.
    /// </summary>
    public struct SetBreakpointsArguments
    {
        public SourceInfo Source; //The source location of the breakpoints.
        public SourceBreakpoint[] Breakpoints; //The code locations of the breakpoints.
        public Boolean? SourceModified; //A value of true indicates that the underlying source has been modified.
        public override string ToString() => $"Source: {Source.Path}, Breakpoints: {Breakpoints?.Length ?? 0}";

        public struct SourceBreakpoint
        {
            public Int32 Line;
            public Int32? Column;
            public string Condition;
            public string HitCondition;
            public string LogMessage;
            public override string ToString() => $"Line: {Line}";
        }

        public struct SourceInfo
        {
            public string Path;
            public string Name;
            public override string ToString() => $"Path: {Path}";
        }
    }

    /// <summary>
    /// StartFrame and Levels are nullable so they can be left unset.
    /// </summary>
    public struct StackTraceArguments
    {
        public int ThreadId;
        public int? StartFrame;
        public int? Levels;
        public override string ToString() => $"ThreadId: {ThreadId}";
    }

    public struct ScopesArguments
    {
        public int FrameId;
        public override string ToString() => $"FrameId: {FrameId}";
    }

    public struct EvaluateArguments
    {
        public string Expression;
        public int? FrameId;
        public string Context; //The context in which the evaluate request is run. Values: 'watch', 'repl', 'hover', etc.
        public override string ToString() => $"Expression: {Expression}";
    }

    /// <summary>
    /// VariablesReference comes from a scope or a structured value reported earlier.
    /// </summary>
    public struct VariablesArguments
    {
        public int VariablesReference;
        public string Filter;
        public int? Start;
        public int? Count;
        public override string ToString() => $"VariablesReference: {VariablesReference}";
    }

    public struct ThreadArguments
    {
        public int? ThreadId;
        public override string ToString() => $"ThreadId: {ThreadId}";
    }

    public struct DisconnectArguments
    {
        public Boolean? Restart;
        public Boolean? TerminateDebuggee;
        public Boolean? SuspendDebuggee;
        public override string ToString() => $"TerminateDebuggee: {TerminateDebuggee}";
    }

    public struct RestartArguments
    {
        public Boolean? Restart;
        public override string ToString() => $"Restart: {Restart}";
    }
}
