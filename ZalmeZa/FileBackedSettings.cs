/*
 * Keeps a settings store in one file. Load reads the file into a tree and applies it, and Save
 * writes the current values back only when an edit has marked the store dirty. LoaderAwareSettings
 * adds chunks created by external loaders next to the registered ones, and ReflectableSettings
 * exposes chunk lookup with an explicit registry path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Settings;
using MeldeTia.Text;
using MeldeTia.Tools;

public class FileBackedSettings : SettingsStoreBase, IFileSystemSupportStateObject, ISettingsChunkProvider
{
	bool _IsDirty;
	SettingsTree _NextRoot;
	readonly public string FilePath;

	public FileBackedSettings(string filePath, bool load)
	{
		FilePath = filePath;
		// Load runs before derived constructors set their fields, so it must not depend on them.
		if (load)
			Load();
	}

	protected override void MarkDirty()
	{
		_IsDirty = true;
	}

	protected override void FlushChanges()
	{
		try
		{
			// Exceptions from Save are caught here, so an edit does not fail when the file cannot
			// be written.
			Save();
		}
		catch
		{ }
	}

	public void Save()
	{
		if (_IsDirty && FilePath != null)
		{
			_IsDirty = false;
			var root = CreateFolderTree();
			// After a Load, the freshly built tree is copied into the loaded tree, and that tree
			// is the one written.
			if (_NextRoot != null)
			{
				_NextRoot.CopyFrom(root);
				_NextRoot.SaveToFile(FilePath, CaptureFlags.None, null);
			}
			else
				root.SaveToFile(FilePath, CaptureFlags.None, null);
		}
	}

	public void Load()
	{
		if (FilePath != null && System.IO.File.Exists(FilePath))
		{
			var root = SettingsTree.Load(FilePath, false);
			_NextRoot = root;
			LoadTree(root);
		}
	}
}

public class LoaderAwareSettings : FileBackedSettings
{
	readonly SettingsChunkSerializationContext _Ctx;
	readonly Dictionary<Type, object> _ChunkCache = new Dictionary<Type, object>();
	readonly List<IObservableChunkHolder> _ExternalChunks = new List<IObservableChunkHolder>();
	public LoaderAwareSettings(string filePath, bool load, SettingsChunkSerializationContext ctx) : base(filePath, load)
	{
		_Ctx = ctx;
	}
	
	public IObservableSettingsChunk[] GetAllChunks()
	{
		return GetRegisteredChunks().Concat(_ExternalChunks.Select(c => c.ObservableChunk)).Where(c => c != null).ToArray();
	}

	protected override IEditableValue<T> DoProvideReflectableChunk<T>(string regPath, T value)
	{
		// There is one chunk per type: later requests get the cached external chunk.
		if (_ChunkCache.TryGetValue(typeof(T), out var cached))
			return (IEditableValue<T>)cached;

		// Only a call without a caller-supplied object can be served by an external loader;
		// otherwise the base store handles it.
		if (value == null)
		{
			var attr = typeof(T).GetCustomAttributes(typeof(ExternalSettingsChunkLoaderAttribute), false)?.FirstOrDefault() as ExternalSettingsChunkLoaderAttribute;

			if (attr != null)
			{
				var loaderObj = Activator.CreateInstance(attr.LoaderType);

				if (!(loaderObj is IReflectableFactory<T> loader))
					throw new Exception($"{attr.LoaderType} does not implement IExternalSettingsChunkLoader<{typeof(T)}>");


				var newChunk = loader.CreateReflectableChunk(_Ctx) ?? throw new Exception("The chunk loader did not create a valid chunk");

				_ExternalChunks.Add((IObservableChunkHolder)newChunk);
				_ChunkCache[typeof(T)] = newChunk;
				// The type's full name is recorded so that IsPathRegistered reports it.
				RegisteredPaths.Add(typeof(T).FullName);
				return newChunk;
			}
		}

		return base.DoProvideReflectableChunk<T>(regPath, value);
	}
}

public class ReflectableSettings : FileBackedSettings
{
	public ReflectableSettings(string filePath, bool load) : base(filePath, load)
	{
	}

	[ExposedMethod]
	public IEditableValue<T> GetChunk<T>(string regPath, T value) where T : class, new()
	{
		return DoProvideReflectableChunk<T>(regPath, value);
	}
}
