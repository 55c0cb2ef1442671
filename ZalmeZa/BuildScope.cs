using System;

/// <summary>
/// Represents a build operation that keeps its output lines pending until it is disposed.
/// </summary>
public class BuildScope : IBuildScope, IDisposable
{
    readonly CompilerDiagnostic _Target;
    Action<BuildScope> _CompletionHandler;

    /// <summary>
    /// Object the build operation is performed for.
    /// </summary>
    public CompilerDiagnostic Target
    {
        get
        {
            return _Target;
        }
    }

    /// <summary>
    /// <c>true</c> once the scope has been disposed.
    /// </summary>
    public bool IsCompleted
    {
        get;
        private set;
    }

    /// <summary>
    /// Optional resource disposed together with the scope.
    /// </summary>
    public IDisposable Resource
    {
        get;
        set;
    }

    /// <summary>
    /// Creates a new instance of the <see cref="BuildScope"/> class.
    /// </summary>
    public BuildScope(CompilerDiagnostic target, Action<BuildScope> completionHandler)
    {
        _Target = target;
        _CompletionHandler = completionHandler;
    }

    /// <summary>
    /// Completes the scope and notifies the owner.
    /// </summary>
    public void Dispose()
    {
        // The resource is disposed before the scope is marked completed, and the handler runs
        // last, so a flush in the handler sees the scope as completed. Every Dispose call invokes
        // the handler again.
        Resource?.Dispose();
        IsCompleted = true;
        _CompletionHandler?.Invoke(this);
    }
}
