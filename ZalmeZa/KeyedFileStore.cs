/*
 * Caches objects stored one per XML file under a directory and indexes them two ways: by relative
 * file name (filesByName, compared with PathApi.PathComparer) and by a logical key that
 * keySelector takes from each object. Refresh rescans the directory under a lock, adds items for
 * new files and drops entries whose files were not found. Get and GetByFileName call Refresh
 * first. Each KeyedFileItem rereads its file only when the file's last write time differs from the
 * one cached with its value. Add derives a free file name from the key and writes the file at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

public class KeyedFileStore<T1, T2> where T2 : class, new()
{
	readonly string directory;
	readonly string extension;
	readonly Func<T2, T1> keySelector;
	readonly ErrorHandler errorHandler;
	readonly bool recursive;
	Func<T1, string> keyFunc;

	public Func<T1, string> KeyFunc
	{
		get { return keyFunc; }
		set { keyFunc = value; }
	}

	public class KeyedFileItem : ICollectionStore<T2>
	{
		KeyedFileStore<T1, T2> store;
		public readonly T1 Key2;
		string fileName;
		T2 value;
		DateTime lastWriteTime;

		public KeyedFileItem(KeyedFileStore<T1, T2> store, string fileName, T1 key, T2 value, DateTime lastWriteTime)
		{
			this.store = store;
			this.value = value;
			Key2 = key;
			this.fileName = fileName;
			this.lastWriteTime = lastWriteTime;
		}

		/// <summary>
		/// Strict loading makes a missing or unparsable file throw out of the constructor, and
		/// Refresh reports that through errorHandler.
		/// </summary>
		public KeyedFileItem(KeyedFileStore<T1, T2> store, string fileName) : this(store, fileName, default(T1), default(T2), default(DateTime))
		{
			var x = Find(LoadStrictness.Strict);
			Key2 = this.store.keySelector(x);
		}

		public string Key => Path.Combine(store.directory, fileName);
		/// <summary>
		/// Strips the extension, so "sub/a.xml" gives "sub/a".
		/// </summary>
		public string Label => Path.ChangeExtension(fileName, "").TrimEnd('.');

		public void Add2(T2 item)
		{
			Directory.CreateDirectory(store.directory);
			XmlSerializationHelper.SaveFile((object)item, Key);
			value = item;
			lastWriteTime = File.GetLastWriteTime(Key);
		}

		/// <summary>
		/// Lenient reads fall back to the last loaded value when the file can no longer be read.
		/// </summary>
		public T2 Current => Find(LoadStrictness.Lenient);

		/// <summary>
		/// Gets the last loaded value of the profile, possibly updated from the file.
		/// </summary>
		public T2 Find(LoadStrictness mode)
		{
			var lastWrite = default(DateTime);
			try
			{
				lastWrite = File.GetLastWriteTime(Key);
				// The cached value is reused while the file's write time is unchanged; otherwise
				// the file is read again and the new time is stored.
				if (lastWriteTime == lastWrite && value != null)
					return value;
				value = XmlSerializationHelper.LoadFile<T2>(Key);
				lastWriteTime = lastWrite;
				return value;
			}
			catch (Exception) when (mode == LoadStrictness.Lenient && value != null)
			{
				return value;
			}
		}

		public void Clear()
		{
			File.Delete(Key);
			store.filesByName.Remove(fileName);
			// The key entry is removed only if it still points to this item, because another file
			// may have claimed the same key.
			if (store.itemsByKey.TryGetValue(Key2, out var old) && old == this)
				store.itemsByKey.Remove(Key2);
		}
	}

	Dictionary<string, KeyedFileItem> filesByName = new Dictionary<string, KeyedFileItem>(PathApi.PathComparer);
	Dictionary<T1, ICollectionStore<T2>> itemsByKey = new Dictionary<T1, ICollectionStore<T2>>();
	readonly object syncRoot = new object();

	/// <summary>
	/// For files dataFileExtension should start with '.' (eg '.xml'). For directories it can just be a custom string to get appended to the logical name.
	/// </summary>
	public KeyedFileStore(string directory, string dataFileExtension, Func<T2, T1> keySelector, ErrorHandler errorHandler = null, bool recursive = false)
	{
		this.directory = directory;
		extension = dataFileExtension;
		this.keySelector = keySelector;
		this.errorHandler = errorHandler;
		this.recursive = recursive;
	}

	/// <summary>
	/// Rescans the directory and returns all stored objects.
	/// </summary>
	public IEnumerable<ICollectionStore<T2>> Refresh()
	{
		lock (syncRoot)
			try
			{
				if (Directory.Exists(directory))
				{
					// A copy of the known names; each name found in the scan is removed from it,
					// so what is left are files that disappeared.
					var old = new Dictionary<string, KeyedFileItem>(filesByName, filesByName.Comparer);
					var rootDir = Path.GetFullPath(directory);
					foreach (var x in Directory.GetFiles(rootDir, "*" + extension, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
						try
						{
							// Slashes are normalized so that, with recursive scanning, "sub\a.xml"
							// is stored as "sub/a.xml".
							var rel = PathApi.GetRelativePath2(rootDir, x, PathApi.PathMode.ReturnTargetIfUnrelated).Replace('\\', '/');
							if (!filesByName.ContainsKey(rel))
							{
								var item = new KeyedFileItem(this, rel);
								var id = keySelector(item.Current);
								// When two files yield the same key, the one scanned later
								// replaces the earlier one in itemsByKey.
								itemsByKey[id] = item;
								filesByName[rel] = item;
							}
							else
								old.Remove(rel);
						}
						catch (Exception e)
						{
							errorHandler?.Invoke(x, e);
						}
					foreach (var r in old)
					{
						filesByName.Remove(r.Key);
						if (itemsByKey.TryGetValue(r.Value.Key2, out var old1) && old1 == r.Value)
							itemsByKey.Remove(r.Value.Key2);
					}
				}
			}
			catch(Exception e)
			{
				errorHandler?.Invoke(null, e);
			}
		// This is the live dictionary's value collection, returned after the lock is released.
		return itemsByKey.Values;
	}

	/// <summary>
	/// Adds the given object to the store and assigns a default physical name for it.
	/// </summary>
	public ICollectionStore<T2> Add(T2 item)
	{
		var id = keySelector(item);
		// The key text comes from KeyFunc when it is set, otherwise from ToString.
		var s = KeyFunc?.Invoke(id) ?? id.ToString();
		s = NameSanitizer.Sanitize(s, NameSanitizer.SanitizeOptions.FileName);
		if (itemsByKey.ContainsKey(id))
			throw new Exception($"{id} is already defined");
		var name = s + extension;
		var path = Path.Combine(directory, name);
		int ix = 1;
		// The suffix starts at 2: if "abc.xml" is taken, the loop tries "abc2.xml", then
		// "abc3.xml", and so on.
		while (File.Exists(path) || filesByName.ContainsKey(name))
		{
			name = s + (++ix) + extension;
			path = Path.Combine(directory, name);
		}
		ICollectionStore<T2> res;
		itemsByKey[id] = res = filesByName[name] = new KeyedFileItem(this, name, id, item, default(DateTime));
		// Add2 writes the file and records its write time, so the first read through Current does
		// not reload it.
		res.Add2(item);
		return res;
	}

	/// <summary>
	/// Finds an object of the given logical ID.
	/// </summary>
	public ICollectionStore<T2> Get(T1 key)
	{
		Refresh();
		return itemsByKey.GetOrDefault(key);
	}

	/// <summary>
	/// Finds an object of the given physical name.
	/// </summary>
	public ICollectionStore<T2> GetByFileName(string fileName)
	{
		Refresh();
		// Accepts the file name either with or without the extension.
		return filesByName.GetOrDefault(fileName) ?? filesByName.GetOrDefault(fileName+extension);
	}

	/// <summary>
	/// Removes the given object from the store.
	/// </summary>
	public void Remove(T1 key)
	{
		if (!itemsByKey.TryGetValue(key, out var item))
			return;
		// Only the key entry and the file are removed here; the file-name entry is dropped by the
		// next Refresh, once the file is no longer found.
		itemsByKey.Remove(key);
		File.Delete(item.Key);
	}
}
