using System;
using System.Collections.Generic;

namespace MeldeTia
{
	/// <summary>
	/// Tracks the long operations that run in the background: each one from BeginTrackingProgress
	/// until its logger is disposed, with its last progress text. Debug lines that the operations
	/// report go to DebugLineHandler.
	/// </summary>
	public class OperationStatusReporter : IDisposable
	{
		readonly List<Operation> _Operations = new List<Operation>();

		public event Action<string> DebugLineHandler;

		public event EventHandler OperationsChanged;

		public Operation[] ActiveOperations
		{
			get
			{
				lock (_Operations)
					return _Operations.ToArray();
			}
		}

		/// <summary>
		/// Progress is also passed on to outer, when it is given.
		/// </summary>
		public IDebugLogger BeginTrackingProgress(string title, IProgressReporter outer, int level)
		{
			var operation = new Operation(this, title, outer);
			lock (_Operations)
				_Operations.Add(operation);
			OperationsChanged?.Invoke(this, EventArgs.Empty);
			return operation;
		}

		void End(Operation operation)
		{
			lock (_Operations)
				if (!_Operations.Remove(operation))
					return;
			OperationsChanged?.Invoke(this, EventArgs.Empty);
		}

		public void Dispose()
		{
			lock (_Operations)
			{
				foreach (var operation in _Operations)
					operation.AbortRequested = true;
				_Operations.Clear();
			}
		}

		public class Operation : IDebugLogger, IProgressReporter, IDisposable
		{
			readonly OperationStatusReporter _Owner;
			readonly IProgressReporter _Outer;

			public readonly string Title;
			public string Text { get; private set; }
			public double? Progress { get; private set; }
			public Exception Error { get; private set; }

			internal Operation(OperationStatusReporter owner, string title, IProgressReporter outer)
			{
				_Owner = owner;
				Title = title;
				_Outer = outer;
			}

			public bool AbortRequested { get; internal set; }

			public void ReportProgress(string text, double? progress = null)
			{
				Text = text;
				Progress = progress;
				_Outer?.ReportProgress(text, progress);
			}

			public void ReportDebugLine(string line, RetryMode mode = RetryMode.Never)
			{
				_Owner.DebugLineHandler?.Invoke(line);
			}

			public void AttachException(Exception exception, string message = null)
			{
				Error = exception;
				_Owner.DebugLineHandler?.Invoke((message ?? Title) + ": " + exception.Message);
			}

			public void Dispose() => _Owner.End(this);

			public override string ToString() => Title + (Text != null ? ": " + Text : "");
		}
	}
}
