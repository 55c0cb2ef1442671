/// <summary>
/// Reply shapes for breakpoint, thread, stack, scope, evaluate and variables requests.
/// </summary>
public static class ResponseModels
{
    public struct Breakpoint
    {
        public int? Id;
        /// <summary>
        /// Verified is a plain bool, so an unset value reads as false.
        /// </summary>
        public bool Verified;
        public string Message;
        /// <summary>
        /// Line is nullable; a breakpoint may carry no line.
        /// </summary>
        public int? Line;
        public override string ToString() => $"Id: {Id}, Verified: {Verified}";
    }

    public struct SetBreakpointsResponse
    {
        public Breakpoint[] Breakpoints;
        public override string ToString() => $"Breakpoints: {Breakpoints?.Length ?? 0}";
    }

    public struct ThreadInfo
    {
        public int Id;
        public string Name;
        public override string ToString() => $"Id: {Id}, Name: {Name}";
    }

    public struct Source
    {
        public string Path;
        public string Name;
        public override string ToString() => $"Path: {Path}";
    }

    public struct StackFrame
    {
        /// <summary>
        /// Id is a plain int, so an unset value reads as 0.
        /// </summary>
        public int Id;
        public string Name;
        public Source Source;
        public int Line;

        public override string ToString() => $"Id: {Id}, Name: {Name}, Line: {Line}";
    }

    public struct StackTraceResponse
    {
        /// <summary>
        /// Frames is nullable; ToString reports 0 when it is null.
        /// </summary>
        public StackFrame[] Frames;
        public override string ToString() => $"Frames: {Frames?.Length ?? 0}";
    }

    public struct Scope
    {
        public string Name; //Name of the scope such as 'Arguments', 'Locals', or 'Registers'.
        public string PresentationHint; //A hint for how to present this scope in the UI.
        /// <summary>
        /// Passing this value to a variables request lists the scope's variables.
        /// </summary>
        public int VariablesReference; //The variables of this scope can be retrieved by passing this value to the variables request.
        public int? NamedVariables; //The number of named variables in this scope.
        public int? IndexedVariables; //The number of indexed variables in this scope.
        public bool Expensive; //If true, the variables of this scope are only fetched on request.

        public override string ToString() => $"Name: {Name}, VariablesReference: {VariablesReference}";
    }

    public struct ScopesResponse
    {
        public Scope[] Scopes;
        public override string ToString() => $"Scopes: {Scopes?.Length ?? 0}";
    }

    public struct EvaluateResponse
    {
        public string Result;
        public string Type;
        /// <summary>
        /// Zero means the result has no children to expand.
        /// </summary>
        public int VariablesReference; //If VariablesReference is > 0, the evaluate result is structured.
        public int? NamedVariables;
        public int? IndexedVariables;
        public string MemoryReference;
        public override string ToString() => "Result: " + Result;
    }

    /// <summary>
    /// One entry of a variables reply.
    /// </summary>
    public struct Variable2
    {
        public string Name; //The variable's name.
        public string Value; //The variable's value. This can be a multi-line text.
        public string Type; //The type of the variable's value.
        /// <summary>
        /// Zero means the variable has no children to expand.
        /// </summary>
        public int VariablesReference; //If VariablesReference is > 0, the variable is structured.
        public int? NamedVariables; //The number of named child variables.
        public int? IndexedVariables; //The number of indexed child variables.

        public override string ToString() => $"{Name} = {Value}";
    }

    public struct VariablesResponse
    {
        public Variable2[] Variables;
        public override string ToString() => $"Variables: {Variables?.Length ?? 0}";
    }
}
