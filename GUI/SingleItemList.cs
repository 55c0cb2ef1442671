/*
 * A read-only list fixed at exactly one item, implementing both the generic and the non-generic
 * collection interfaces explicitly. Count is always 1, index 0 is the only valid index, and every
 * mutating member throws NotSupportedException. Contains and IndexOf compare against the stored
 * item with EqualityComparer of T1. Enumeration goes through a nested enumerator that yields the
 * item once and can be reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MeldeTia.Tools;

internal sealed class SingleItemList<T1> : IEnumerable, ICollection, IList, IEnumerable<T1>, ICollection<T1>, IList<T1>
{
	readonly T1 _item;

	public SingleItemList(T1 item)
	{
		_item = item;
	}
	#region Implementation of IEnumerable
	IEnumerator IEnumerable.GetEnumerator()
	{
		return new SingleItemEnumerator(_item);
	}
	#endregion
	#region Implementation of ICollection
	int ICollection.Count => 1;
	bool ICollection.IsSynchronized => false;
	object ICollection.SyncRoot => this;

	/// <summary>
	/// Writes only the one item at the given index, so the array needs just one free slot there.
	/// </summary>
	void ICollection.CopyTo(Array array,int index)
	{
		array.SetValue(_item,index);
	}
	#endregion
	#region Implementation of IList
	object IList.this[int index]
	{
		get
		{
			// Any index other than 0 throws, and negative indices are included in that.
			if (index != 0)
				throw new IndexOutOfRangeException();
			return _item;
		}
		set => throw new NotSupportedException();
	}

	bool IList.IsFixedSize => true;
	bool IList.IsReadOnly => true;

	int IList.Add(object value)
	{
		throw new NotSupportedException();
	}

	void IList.Clear()
	{
		throw new NotSupportedException();
	}

	bool IList.Contains(object value)
	{
		// The cast throws when value is not a T1, and throws for null when T1 is a value type,
		// instead of returning false.
		return EqualityComparer<T1>.Default.Equals(_item,(T1)value);
	}

	int IList.IndexOf(object value)
	{
		// Returns -1 on a mismatch and 0 on a match, because 0 is the only position the item can
		// have.
		if (!EqualityComparer<T1>.Default.Equals(_item,(T1)value))
			return -1;
		return 0;
	}

	void IList.Insert(int index,object value)
	{
		throw new NotSupportedException();
	}

	void IList.Remove(object value)
	{
		throw new NotSupportedException();
	}

	void IList.RemoveAt(int index)
	{
		throw new NotSupportedException();
	}
	#endregion
	#region Implementation of IEnumerable<T>
	IEnumerator<T1> IEnumerable<T1>.GetEnumerator()
	{
		return new SingleItemEnumerator(_item);
	}
	#endregion
	#region Implementation of ICollection<T>
	int ICollection<T1>.Count => 1;
	bool ICollection<T1>.IsReadOnly => true;

	void ICollection<T1>.Add(T1 item)
	{
		throw new NotSupportedException();
	}

	void ICollection<T1>.Clear()
	{
		throw new NotSupportedException();
	}

	bool ICollection<T1>.Contains(T1 item)
	{
		return EqualityComparer<T1>.Default.Equals(_item,item);
	}

	void ICollection<T1>.CopyTo(T1[] array,int arrayIndex)
	{
		// Writes a single element at arrayIndex and leaves the rest of the array unchanged.
		array[arrayIndex] = _item;
	}

	bool ICollection<T1>.Remove(T1 item)
	{
		throw new NotSupportedException();
	}
	#endregion
	#region Implementation of IList<T>
	T1 IList<T1>.this[int index]
	{
		get
		{
			if (index != 0)
				throw new IndexOutOfRangeException();
			return _item;
		}
		set => throw new NotSupportedException();
	}

	int IList<T1>.IndexOf(T1 item)
	{
		if (!EqualityComparer<T1>.Default.Equals(_item,item))
			return -1;
		return 0;
	}

	void IList<T1>.Insert(int index,T1 item)
	{
		throw new NotSupportedException();
	}

	void IList<T1>.RemoveAt(int index)
	{
		throw new NotSupportedException();
	}
	#endregion

	/// <summary>
	/// Each GetEnumerator call returns a new instance, so separate loops do not share the _iterated
	/// state.
	/// </summary>
	sealed class SingleItemEnumerator : IDisposable, IEnumerator, IEnumerator<T1>
	{
		readonly T1 _value;
		bool _iterated;

		public SingleItemEnumerator(T1 value)
		{
			_value = value;
		}
		#region Implementation of IDisposable
		void IDisposable.Dispose()
		{
		}
		#endregion
		#region Implementation of IEnumerator
		object IEnumerator.Current => _value;
		T1 IEnumerator<T1>.Current => _value;

		/// <summary>
		/// The first call sets _iterated and returns true, because the assignment yields true;
		/// every later call returns false until Reset clears the flag.
		/// </summary>
		bool IEnumerator.MoveNext()
		{
			if (!_iterated)
				return _iterated = true;
			return false;
		}

		void IEnumerator.Reset()
		{
			_iterated = false;
		}
		#endregion
	}
}
