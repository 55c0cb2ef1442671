/*
 * Defines event argument types for values: a cancelable form that carries a value and a one-way
 * cancel flag, and an empty form. InstanceHolder creates a single T1 when it is constructed and
 * always returns that same object from Current.
 */
using System;
using MeldeTia.Tools;

public abstract class ValueEventArgs<T1> : EventArgs
{
	public class CancelableValueEventArgs : ValueEventArgs<T1>
	{
		public readonly T1 Value;
		bool _IsCancelled;
		public bool IsCancelled { get => _IsCancelled; private set => _IsCancelled = value; }

		public CancelableValueEventArgs(T1 value) => Value = value;
		/// <summary>
		/// Cancelling only sets the flag, and nothing here can clear it again.
		/// </summary>
		public void Cancel() => IsCancelled = true;
	}

	public class EmptyEventArgs : ValueEventArgs<T1>
	{ }
}

public class InstanceHolder<T1> : IObservableInstance<T1> where T1 : class, new()
{
	public T1 Current => _Instance;
	readonly T1 _Instance = new T1();

#pragma warning disable CS0067 //The event is never used
	public event TypedEventHandler<IObservableInstance<T1>, ValueEventArgs<T1>> Changed;
#pragma warning restore

}
