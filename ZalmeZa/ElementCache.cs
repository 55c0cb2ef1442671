using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

/// <summary>
/// Represents an in-memory store of typed objects that are lazily serialized into an XmlElement
/// </summary>
public class ElementCache
{
	/// <summary>
	/// Entries are keyed by the full CLR type name, the same string stored in the ClassName
	/// attribute of each Chunk.
	/// </summary>
	interface IXmlEntry
	{
		string Key { get; }
		XmlElement ToElement();
		void Reset();
	}

	readonly Dictionary<string, IXmlEntry> entries = new Dictionary<string, IXmlEntry>();
	const string ChunkElementName = "Chunk", ClassNameAttribute = "ClassName";
	/// <summary>
	/// Chunks loaded but not yet read; an entry removes its chunk when first read, so a chunk key
	/// and a live value never both count.
	/// </summary>
	readonly Dictionary<string, XmlElement> pendingElements = new Dictionary<string, XmlElement>();

	/// <summary>
	/// Gets or constructs the object of the requested type and associates it with the name of that type.
	/// </summary>
	[ExposedMethod]
	public IObservableInstance<T1> GetOrCreate<T1>() where T1 : class, new()
	{
		string key = typeof(T1).FullName;
		IXmlEntry r;
		if (entries.TryGetValue(key, out r))
			return r as LazyXmlEntry<T1>;
		else
		{
			var entry = new LazyXmlEntry<T1>(this, key);
			entries[key] = entry;
			return entry;
		}
	}

	/// <summary>
	/// Returns an XmlElement to describe the currently modified objects so that they can be later stored into a bigger file.
	/// </summary>
	public XmlElement BuildElement(string elementName, bool ignoreEmpty = false)
	{
		// Unread chunks are written back unchanged so data for types never accessed this session
		// is kept.
		var l = new List<XmlElement>(pendingElements.Values);	//Required to keep all children that were not accessed through the common KVP store
		foreach (var v in entries.Values)
			if (!this.pendingElements.ContainsKey(v.Key))
			{
				var element = v.ToElement();
				if (element != null)
					l.Add(element);
			}

		if (ignoreEmpty && l.Count == 0)
			return null;
		var dom = new XmlDocument();
		var res = dom.CreateElement(elementName);
		// Sorting by element name gives a stable order no matter which entries were read.
		l.Sort((a, b) => a.Name.CompareTo(b.Name));	//Changes to KVPs can make them non-lazy on IsDirty which will break the order of the file.
		foreach (var v in l)
			res.AppendChild(dom.ImportNode(v, true));
		return res;
	}

	/// <summary>
	/// Loads the existent objects from a KeyValuePairs node.
	/// </summary>
	public void LoadElements(XmlElement element)
	{
		pendingElements.Clear();
		// A null element just clears the pending chunks; chunks without a ClassName are ignored.
		foreach (var x in (element?.ChildNodes).EnsureNotNull())
			if (x is XmlElement && (x as XmlElement).Name == ChunkElementName)
			{
				var cn = (x as XmlElement).GetAttribute(ClassNameAttribute);
				if (!string.IsNullOrEmpty(cn))
					pendingElements[cn] = x as XmlElement;
			}
		// Values are dropped so the next read deserializes from the newly loaded chunks.
		foreach (var v in entries.Values)
			v.Reset();
	}

	class LazyXmlEntry<T1> : IXmlEntry, IObservableInstance<T1> where T1 : class, new()
	{
		readonly ElementCache owner;
		readonly string key;

		public string Key
		{
			get { return key; }
		}

		T1 value;

		public LazyXmlEntry(ElementCache owner, string key)
		{
			this.owner = owner;
			this.key = key;
		}

		public T1 Current
		{
			get
			{
				if (value == null)
				{
					XmlElement el;
					if (owner.pendingElements.TryGetValue(key, out el) && el != null)
					{
						// Removed before deserializing, so a chunk that fails to parse is not
						// retried and is replaced by a new T1 on save.
						owner.pendingElements.Remove(key);
						try
						{
							value = XmlSerializationHelper.FromElement<T1>(el);
						}
						catch
						{
						}
					}
					if (value == null)
						value = new T1();
				}
				return value;
			}
		}

		public XmlElement ToElement()
		{
			// An entry never read produces no element; its chunk, if any, is still pending.
			if (value == null)
				return null;

			var args = new ValueEventArgs<T1>.CancelableValueEventArgs(value);
			Changed?.Invoke(this, args);
			// A handler may cancel, which leaves this type out of the built element.
			if (args.IsCancelled)
				return null;

			var r = XmlSerializationHelper.ToElement(value, ChunkElementName, false);
			r.SetAttribute(ClassNameAttribute, value.GetType().FullName);
			return r;
		}

		public void Reset()
		{
			value = null;
			Changed?.Invoke(this, new ValueEventArgs<T1>.EmptyEventArgs());
		}

		public event MeldeTia.Tools.TypedEventHandler<IObservableInstance<T1>, ValueEventArgs<T1>> Changed;
	}
}
