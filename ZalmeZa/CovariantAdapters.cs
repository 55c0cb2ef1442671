using System.Linq.Expressions;
using JetBrains.Annotations;

public static class CovariantAdapters
{
	/// <summary>
	/// Converts a value holder of a 'subclass' into a value holder of a 'superclass'
	/// </summary>
	public static IValueHolder<T3> Upcast<T3, T4>(IValueHolder<T4> holder) where T4 : T3
	{
		return new CovariantAdapter<T3, T4>(holder);
	}

	/// <summary>
	/// Reads pass through on each access, so changes in the inner holder are seen; T2 : T1 lets the
	/// value be returned without a cast.
	/// </summary>
	class CovariantAdapter<T1, T2> : IValueHolder<T1> where T2 : T1
	{
		readonly IValueHolder<T2> inner;

		public CovariantAdapter(IValueHolder<T2> inner)
		{
			this.inner = inner;
		}

		public T1 Value => inner.Value;
	}
}
