/*
 * A growable array that tracks a logical length separately from its allocated buffer. ProvideSlot
 * is the one path that grows the buffer: Add, AddRange, Resize and the lazy subclass all call it,
 * and it also raises the length to cover the slot. The byte extensions build on Add and the ref
 * indexer to store 32-bit integers.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Collections;

namespace MeldeTia.Collections
{
	public class CompactArray<T> : IEnumerable<T>
	{
		protected T[] _Data;
		protected int _Length;
		private int _IncrementMultiplier;
		private int _IncrementDivider;
		/// <summary>
		/// Returns a reference into the current buffer, bounded by the array's capacity rather than
		/// by Length; a reference taken before a growth points into the replaced array, so later
		/// writes through it are not seen.
		/// </summary>
		public ref T this[int index] => ref _Data[index];

		public void ClearPreservingInternalBuffer() => _Length = 0;
		public int Length => _Length;
		public void Resize(int newSize)
		{
			if(newSize <= 0 || newSize < _Data?.Length)
			{
				_Length = newSize;
				return;
			}
			ProvideSlot(newSize - 1);
		}

		public CompactArray(int initialSize = 1024, int incrementMultiplier = 4, int incrementDivider = 3)
		{
			if(initialSize > 0)
				_Data = new T[initialSize];
			_IncrementMultiplier = incrementMultiplier;
			_IncrementDivider = incrementDivider;
			if (incrementDivider == 0)
				throw new DivideByZeroException();
		}

		public CompactArray(T[] data, int length = -1, int incrementMultiplier = 4, int incrementDivider = 3)
		{
			_Data = data;
			_IncrementMultiplier = incrementMultiplier;
			_IncrementDivider = incrementDivider;
			_Length = length < 0 ? data.Length : length;
			if (incrementDivider == 0)
				throw new DivideByZeroException();
		}

		public ref T ProvideSlot(int idx)
		{
			if (_Data == null || idx >= _Data.Length)
			{
				// Capacity becomes the larger of the needed size and the scaled old size; with
				// 1024 slots and the default 4/3, asking for index 1024 gives max(1025, 1365) =
				// 1365. A null buffer scales to 0, so exactly idx + 1 slots are made.
				int newSize = Math.Max(idx + 1, (_Data?.Length ?? 0) * _IncrementMultiplier / _IncrementDivider);
				Array.Resize(ref _Data, newSize);
			}
			_Length = Math.Max(_Length, idx + 1);
			return ref _Data[idx];
		}

		public int Add(T item)
		{
			int idx = _Length;
			ProvideSlot(idx) = item;
			return idx;
		}

		public IEnumerator<T> GetEnumerator()
		{
			if (_Data != null)
				for (int i = 0; i < _Length; i++)
					yield return _Data[i];
		}

		public int AddRange(T[] items)
		{
			if (items.Length == 0)
				return _Length - 1;
			
			var idx = _Length;
			// Reserving the last target slot first grows the buffer at most once and sets Length
			// over the whole range before copying.
			ProvideSlot(idx + items.Length - 1);
			for (int i = 0; i < items.Length; i++)
				_Data[idx + i] = items[i];

			return idx;
		}
		public int AddRange(T[] items, int start, int length)
		{
			if (items.Length == 0 || length == 0)
				return _Length - 1;

			var idx = _Length;
			ProvideSlot(idx + length - 1);
			for (int i = 0; i < length; i++)
				_Data[idx + i] = items[start + i];

			return idx;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

		public T[] GetUnderlyingBuffer() => _Data;

		public void Sort(IComparer<T> comparer, int start = 0, int length = -1)
		{
			if (_Data == null || _Length == 0)
				return;
			if (length < 0)
				length = _Length - start;
			Array.Sort(_Data, start, length, comparer);
		}

		public T TryGet(int idx)
		{
			if(TryGet(idx, out var v))
				return v;
			return default(T);
		}
		public bool TryGet(int idx, out T value)
		{
			if(idx < 0 || idx >= _Length)
			{
				value = default;
				return false;
			}
			value = _Data[idx];
			return true;
		}
		public override string ToString()
		{
			return $"{typeof(T)}[{_Length}] ({_Data?.Length} allocated)";
		}
	}
}

public class LazyCompactArray<T> : CompactArray<T> where T : class
{
	public LazyCompactArray(int initialSize = 1024, int incrementMultiplier = 4, int incrementDivider = 3) : base(initialSize, incrementMultiplier, incrementDivider)
	{
	}

	public T GetOrAdd(int index, Func<int, T> factory)
	{
		ProvideSlot(index);
		// The factory runs only while the slot is null, so a factory that returns null is called
		// again on the next request; a high index also lengthens the array with null slots below
		// it.
		if (_Data[index] == null)
			_Data[index] = factory(index);
		return _Data[index];
	}

}

public static class CompactArrayExtensions
{
	public static void AddUInt32(this CompactArray<byte> arr, uint v)
	{
		// Bytes go lowest first, so 0x01020304 is stored as 04 03 02 01.
		arr.Add((byte)(v & 0xFF));
		arr.Add((byte)((v >> 8) & 0xFF));
		arr.Add((byte)((v >> 16) & 0xFF));
		arr.Add((byte)((v >> 24) & 0xFF));
	}
	public static void AddInt32(this CompactArray<byte> arr, int v)
	{
		arr.Add((byte)(v & 0xFF));
		arr.Add((byte)((v >> 8) & 0xFF));
		arr.Add((byte)((v >> 16) & 0xFF));
		arr.Add((byte)((v >> 24) & 0xFF));
	}

	public static void SetInt32At(this CompactArray<byte> arr, int index, int v)
	{
		arr[index] = (byte)(v & 0xFF);
		arr[index + 1] = (byte)((v >> 8) & 0xFF);
		arr[index + 2] = (byte)((v >> 16) & 0xFF);
		arr[index + 3] = (byte)((v >> 24) & 0xFF);
	}

	public static int ReadInt32At(this CompactArray<byte> arr, int index)
	{
		// Each byte widens to int before shifting, so the top byte moved by 24 restores the sign
		// of a negative value.
		return arr[index] | (arr[index + 1] << 8) | (arr[index + 2] << 16) | (arr[index + 3] << 24);
	}
}
