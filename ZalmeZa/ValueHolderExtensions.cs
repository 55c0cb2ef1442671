/*
 * Lets an editable value of a derived type serve as one of its base type by wrapping it in an
 * adapter that casts results up to T2 and forwards each call to the source.
 */
using MeldeTia.Tools;

public static class ValueHolderExtensions
{
	public static IEditableValue<T2> AsCovariant<T1, T2>(this IEditableValue<T1> source) where T1 : class, T2 where T2 : class
	{
		return new ValueAdapter<T1, T2>(source);
	}

	private class ValueAdapter<T1, T2> : IEditableValue<T2>, IObservableValue<T2> where T1 : class, T2 where T2 : class
	{
		readonly IEditableValue<T1> _Source;
		public ValueAdapter(IEditableValue<T1> source)
		{
			_Source = source;
			// Re-raises source changes with the adapter as sender; because the handler refers to
			// the adapter, the source keeps it alive.
			_Source.ValueChanged += (s, e) => ValueChanged?.Invoke(this, new ValueChangedEventArgs<T2>((T2)e.Value, e.Index));
		}

		public T2 Value => (T2)_Source.Value;

		public int Generation => _Source.Generation;

		public  event TypedEventHandler<IObservableValue<T2>, ValueChangedEventArgs<T2>> ValueChanged;

		public T2 MarkUnsaved() => (T2)_Source.MarkUnsaved();
		public void NotifyValueChanged() => _Source.NotifyValueChanged();
		public void TrySaveIfDirty() => _Source.TrySaveIfDirty();
	}
}
