using System;
using ZalmeZa.Debugging;

/// <summary>
/// A watch result that the debugger does not evaluate: an expression that failed, with its error
/// text, or a value that was recorded earlier, with its recorded children. It never changes.
/// </summary>
public class ExpressionErrorResult : IDebugNode
{
	readonly IItemSelection _Children;

	public ExpressionErrorResult(string expression, Exception exception)
		: this(expression, exception.Message, null, TraceEventFlags.None)
	{
	}

	public ExpressionErrorResult(string expression, string error, Enum status, TraceEventFlags flags)
	{
		Name = expression;
		Error = error;
		Status = status;
		Value = new StringValue(error, flags, status);
	}

	public ExpressionErrorResult(string expression, IValueFormatter value, IDebugNode[] children = null)
	{
		Name = expression;
		Value = value;
		if (children != null)
			_Children = new FixedChildren(children);
	}

	public string Name { get; }

	/// <summary>
	/// The error text; null for a recorded value.
	/// </summary>
	public string Error { get; }

	public Enum Status { get; }

	public string Type { get; set; }

	public string FullName { get; set; }

	public IValueFormatter Value { get; }

	public FeatureFlags RequestedFields { get; set; }

	public IItemSelection Children => _Children;

#pragma warning disable CS0067 //The result never changes
	public event EventHandler<DebugStopEventArgs> Changed;
#pragma warning restore

	public void Shutdown()
	{
	}

	public void RequestValueChange(string newValue, Action<Exception> callback = null)
	{
		callback?.Invoke(new InvalidOperationException("The value of " + Name + " cannot be changed"));
	}

	public IResultTask<T> BeginLoadingDetail<T>(IProvider<T> provider) => new CompletedTask<T>(provider.Provide(default(IRequestContext)));

	public IResultTask<DebuggerSourceLocation> BeginLocatingDefinition() => new CompletedTask<DebuggerSourceLocation>(default(DebuggerSourceLocation));

	public override string ToString() => Name + " = " + (Error ?? Value?.ToString());

	class FixedChildren : IItemSelection
	{
		public FixedChildren(IDebugNode[] items)
		{
			Items = items;
		}

		public IDebugNode[] Items { get; }

		public bool? IsChecked => null;

#pragma warning disable CS0067 //The children never change
		public event EventHandler<ProcessItems> SelectionChanged;
#pragma warning restore
	}
}
