/*
 * Supplies event arguments carrying a value and an index, plus a holder that exposes one fixed
 * object through the value interfaces.
 */
using System;

public class ValueChangedEventArgs<TData> : EventArgs 
{
	public readonly TData Value;
	public readonly int Index;
	public ValueChangedEventArgs(TData oldValue, int oldGeneration)
	{
		this.Value = oldValue;
		this.Index = oldGeneration;
	}
}

public class ValueHolder<TData> : IEditableValue<TData>, IObservableValue<TData> where TData : class, new()
{
	private readonly TData _FixedValue;

	public ValueHolder(TData fixedValue = null) => _FixedValue = fixedValue ?? new TData();

	public TData Value => _FixedValue;

	/// <summary>
	/// The held reference never changes, so this stays 0; nothing here raises ValueChanged, and the
	/// notify and save methods are empty.
	/// </summary>
	public int Generation => 0;

	public event MeldeTia.Tools.TypedEventHandler<IObservableValue<TData>, ValueChangedEventArgs<TData>> ValueChanged;

	public TData MarkUnsaved() => Value;
	public void NotifyValueChanged()
	{
	}
	public void TrySaveIfDirty()
	{
	}
}
