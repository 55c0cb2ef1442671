/*
 * Pairs a Dictionary for lookups with a List recording each key's first insertion, and enumerates
 * pairs and values in that order. Nothing removes keys, so every listed key stays in the
 * dictionary.
 */
using System.Collections;
using System.Collections.Generic;

public class OrderedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
	readonly Dictionary<TKey, TValue> _dictionary;
	readonly List<TKey> _insertionOrder;

	public OrderedDictionary(IEqualityComparer<TKey> keyCompararer = null)
	{
		if (keyCompararer == null)
			_dictionary = new Dictionary<TKey, TValue>();
		else
			_dictionary = new Dictionary<TKey, TValue>(keyCompararer);
		_insertionOrder = new List<TKey>();
	}
	public TValue this[TKey key]
	{
		get => _dictionary[key];
		set
		{
			// Overwriting an existing key keeps its original position; only a new key is appended.
			if (!_dictionary.ContainsKey(key))
				_insertionOrder.Add(key);
			_dictionary[key] = value;
		}
	}

	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
	{
		foreach (var key in _insertionOrder)
			yield return new KeyValuePair<TKey, TValue>(key, _dictionary[key]);
	}

	public bool TryGetValue(TKey key, out TValue rv) => _dictionary.TryGetValue(key, out rv);

	public IEnumerable<TValue> Values
	{
		get
		{
			foreach (var key in _insertionOrder)
				if (_dictionary.TryGetValue(key, out var v))
					yield return v;
		}
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	public void Add(TKey key, TValue value)
	{
		// Dictionary.Add throws on a duplicate key before the list is touched, so no key is listed
		// twice.
		_dictionary.Add(key, value);
		_insertionOrder.Add(key);
	}

	public int Count => _dictionary.Count;
}
