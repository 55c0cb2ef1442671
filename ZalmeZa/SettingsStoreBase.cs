/*
 * Holds bound setting containers in a virtual folder tree under registry paths and moves their
 * values to and from a SettingsTree. LoadTree applies a loaded tree and keeps it as the source of
 * defaults, so containers registered later through RegisterSubtree still receive its values.
 * CreateFolderTree does the reverse and builds a fresh tree from the live values. Typed chunks
 * come from DoProvideReflectableChunk, which creates one wrapped object per type, registers it at
 * its path and caches it. Edits reach derived stores through the MarkDirty and FlushChanges hooks,
 * while SettingTreeUtil and SettingTreeValueFormatter do the tree walking and the string
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using MeldeTia.Settings;
using MeldeTia.Text;
using MeldeTia.Tools;

public abstract class SettingsStoreBase : ISettingsChunkProvider
{
	protected virtual void MarkDirty() { }
	protected virtual void FlushChanges() { }

	public int Revision { get; set; }

	protected IObservableSettingsChunk[] GetRegisteredChunks() { return AllChunks.Values.ToArray(); }

	/// <summary>
	/// Registers a container to be serialized under a given registry path
	/// </summary>
	public void RegisterSubtree(string path, BoundSettingContainerBase container)
	{
		if (string.IsNullOrEmpty(path))
			throw new Exception("Subtree path should not be empty");
		_Root.RegisterElementRecursively(path, container, VirtualFolder.ElementReplacementPolicy.Throw);

		if (_DefaultValuesSource != null)
		{
			VirtualFolder subfolder;
			int consumedLength;
			subfolder = _DefaultValuesSource.Root.LookupOutermostElementForPath<VirtualFolder>(path, out consumedLength);
			// Values are applied only when the saved tree has a folder at the full path. If only
			// an outer folder exists, consumedLength is shorter than path.Length and the container
			// keeps its values.
			if (subfolder != null && consumedLength == path.Length)
				SettingTreeUtil.ApplyFolderValues(_DefaultValuesSource, container, subfolder, new SettingsTree.SettingLinkResolver(_DefaultValuesSource), ValueFormatter);
		}
	}

	protected virtual ReflectedSettingChunkWrapper CreateChunkWrapper<T>(T chunk)
	{
		if (chunk == null)
			throw new ArgumentNullException("chunk");
		return new ReflectedSettingChunkWrapper(chunk, null);
	}

	public bool IsPathRegistered(string regPath)
	{
		return RegisteredPaths.Contains(regPath ?? "");
	}

	protected virtual IEditableValue<T> DoProvideReflectableChunk<T>(string regPath, T value) where T : class, new()
	{
		//Protection against interface type mismatch
		if (AllChunks.TryGetValue(typeof(T), out var existingChunk))
		{
			// A type already served returns its existing chunk. Passing a new object for that type
			// throws, as does a chunk of another kind registered under the same type.
			if (existingChunk is ReflectedObservableChunk<T> rc)
			{
				if (value != null)
					throw new Exception(
						$"The object for {typeof(T)} has already been registered");
				return rc;
			}
			else
				throw new InvalidOperationException("Incompatible chunk registered");
		}

		// Without a supplied object, CreateDefaultChunk builds one, so derived stores can change
		// the initial values.
		var defaultValue = value ?? CreateDefaultChunk<T>();
		var wrapper = CreateChunkWrapper(defaultValue);
		// With no explicit path, the type's SerializableSettingsChunkAttribute supplies one. With
		// neither, the chunk is kept only in memory and never enters the folder tree.
		if (regPath == null)
			regPath = typeof(T).GetCustomAttributes(typeof(SerializableSettingsChunkAttribute), true)?.OfType<SerializableSettingsChunkAttribute>()
				.FirstOrDefault()?.RegistryPath;

		if (regPath != null)
			RegisterSubtree(regPath, wrapper);
		var newChunk =  new ReflectedObservableChunk<T>(this, wrapper, regPath);
		AllChunks[defaultValue.GetType()] = newChunk;

		// Records the registry path, so IsPathRegistered reflects the paths registered in the tree.
		if (regPath != null)
			RegisteredPaths.Add(regPath);
		return newChunk;
	}

	protected virtual T CreateDefaultChunk<T>() where T : class, new() { return new T(); }

	[ExposedMethod]
	public IEditableValue<T> ProvideChunk<T>() where T : class, new()
	{
		return DoProvideReflectableChunk<T>(null, default);
	}

	public void ProvideChunkForType(string regPath, Type type)
	{
		// Invoking through reflection still dispatches virtually, so overrides such as
		// LoaderAwareSettings run. A type that is a value type or lacks a parameterless
		// constructor fails at MakeGenericMethod.
		typeof(SettingsStoreBase).GetMethod("DoProvideReflectableChunk", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(type).Invoke(this, new object[] { regPath, null });
	}

	private VirtualFolder _Root = new VirtualFolder(null);

	private Dictionary<Type, ObservableChunkBase> AllChunks = new Dictionary<Type, ObservableChunkBase>();

	/// <summary>
	/// Registry paths recorded when chunks are created, read by IsPathRegistered.
	/// </summary>
	protected HashSet<string> RegisteredPaths = new HashSet<string>();

	/// <summary>
	/// The tree last passed to LoadTree. Later registrations take their values from it, and saving
	/// copies its link entries.
	/// </summary>
	SettingsTree _DefaultValuesSource;

	public SettingsTree CreateFolderTree()
	{
		var newRoot = new SettingsTree(false);
		SettingTreeUtil.BuildFolderTree(newRoot.Root, _Root, _DefaultValuesSource?.Root, _Formatter);
		return newRoot;
	}

	public void LoadTree(SettingsTree root)
	{
		// Stored before the values are applied, so containers registered after this call are
		// filled from the same tree.
		_DefaultValuesSource = root;

		SettingTreeUtil.ApplyTreeValues(root, _Root, root.Root, new SettingsTree.SettingLinkResolver(root), _Formatter);
		// Bumping Revision and notifying every chunk lets subscribers pick up reloaded values even
		// when their objects were changed in place.
		Revision++;

		//Propagate
		foreach (var entry in AllChunks.Values)
			entry.NotifyChanged();
	}
		
	ISettingTreeValueFormatter _Formatter = new SettingTreeValueFormatter();

	public ISettingTreeValueFormatter ValueFormatter
	{
		get { return _Formatter; }
		protected set { _Formatter = value; }
	}

	public static ISettingTreeValueFormatter CreateDefaultFormatter()
	{
		return new SettingTreeValueFormatter();
	}

	protected SettingsStoreBase()
	{
	}

	private abstract class ObservableChunkBase : IObservableSettingsChunk
	{
		public abstract void NotifyChanged();
		public abstract void OnEditedByUser();
		public ReflectedSettingChunkWrapper Chunk { get; protected set; }
		public string RegisteredPath { get; }
		public ObservableChunkBase(string regPath, ReflectedSettingChunkWrapper chunk)
		{
			RegisteredPath = regPath;
			Chunk = chunk;
		}
	}

	private class ReflectedObservableChunk<T> : ObservableChunkBase, IEditableValue<T>, IObservableValue<T> where T : class, new()
	{
		private readonly SettingsStoreBase _Owner;

		public ReflectedObservableChunk(SettingsStoreBase owner, ReflectedSettingChunkWrapper chunk, string regPath) : base(regPath, chunk)
		{
			_Owner = owner;
		}

		public override void OnEditedByUser()
		{
			MarkUnsaved();
			NotifyChanged();
		}

		public override void NotifyChanged()
		{
			// Generation advances on every notification, but the event is raised only while the
			// wrapper holds a T.
			Generation++;
			var value = Chunk?.Object as T;
			if (value != null)
				ValueChanged?.Invoke(this, new ValueChangedEventArgs<T>(value, Generation));
		}

		public T Value => Chunk?.Object as T;

		public int Generation { get; private set; }

		public event TypedEventHandler<IObservableValue<T>, ValueChangedEventArgs<T>> ValueChanged;

		public void ReplaceChunk(ReflectedSettingChunkWrapper chunk)
		{
			Chunk = chunk;
			NotifyChanged();
		}

		/// <summary>
		/// Only flags the store dirty; nothing is written until TrySaveIfDirty or the store's own
		/// save runs.
		/// </summary>
		public T MarkUnsaved()
		{
			_Owner.MarkDirty();
			return Value;
		}

		public void NotifyValueChanged()
		{
			NotifyChanged();
			MarkUnsaved();
		}

		public void TrySaveIfDirty()
		{
			// FileBackedSettings turns this into Save, which writes only when MarkDirty was called
			// since the last write.
			_Owner.FlushChanges();
		}
	}

	public static class SettingTreeUtil
	{
		public static void ApplyTreeValues(SettingsTree tree, IVirtualItemWithChildren node, VirtualFolder savedFolder, SettingsTree.SettingLinkResolver decoder, ISettingTreeValueFormatter formatter)
		{
			// Walks the live folders and the saved folder side by side by name. Live children
			// without a saved folder keep their values.
			foreach (var child in node.DirectChildren)
			{
				var savedChild = savedFolder.TryGetElement(child.NameOnly) as VirtualFolder;
				if (savedChild == null)
					continue;

				if (child is IEnumerableSetting settings)
					ApplyFolderValues(tree, settings, savedChild, decoder, formatter);
				else if (child is IVirtualItemWithChildren folder)
					ApplyTreeValues(tree, folder, savedChild, decoder, formatter);
			}
		}

		public static void ApplyFolderValues(SettingsTree tree, IEnumerableSetting source, VirtualFolder savedSubtree, SettingsTree.SettingLinkResolver decoder, ISettingTreeValueFormatter formatter)
		{
			// Provider containers create child nodes on demand, one per saved subfolder name.
			// Saved entries that are not folders are ignored here.
			if (source is ISettingsProvider provider)
			{
				foreach (var savedItem in savedSubtree.DirectChildren)
				{
					var savedSubFolder = savedItem as VirtualFolder;
					if (savedSubFolder == null)
						continue;

					var item = provider.ProvideNode(savedItem.NameOnly) as IEnumerableSetting;
					if (item != null)
						ApplyFolderValues(tree, item, savedSubFolder, decoder, formatter);
				}
			}
			else
			{
				// Fixed containers are matched the other way round: each existing item looks up
				// its saved entry by Name, and saved entries with no matching item are skipped.
				foreach (IBoundSettingNode item in source.EnumerateItems())
				{
					var savedItem = savedSubtree.TryGetElement(item.Name);
					if (savedItem == null)
						continue;

					if ((item is IEnumerableSetting subContainer) && (savedItem is VirtualFolder savedSubFolder))
					{
						ApplyFolderValues(tree, subContainer, savedSubFolder, decoder, formatter);
						continue;
					}

					if (savedItem is SettingsTree.ISettingElement rawValue && (item is ISettingBase))
					{
						// Link values go through the resolver; with a null resolver the setter
						// receives null.
						if (rawValue.IsLink)
							formatter.TrySetNodeValue(item, decoder?.Resolve(rawValue.Value));
						else
							formatter.TrySetNodeValue(item, rawValue.Value);
					}
				}
			}
			(source as IResettableSettingNode)?.Reset();
		}

		public static void BuildFolderTree(VirtualFolder targetFolder, IVirtualItemWithChildren sourceNode, VirtualFolder defaultValueSource, ISettingTreeValueFormatter formatter)
		{
			foreach (var child in sourceNode.DirectChildren)
			{
				// Bound settings that report themselves invalid are left out of the saved tree.
				// Other children each get a subfolder, even when they hold no values.
				if ((child as IBoundSetting)?.IsValid() == false)
					continue;

				var subFolder = targetFolder.ProvideSubfolder(child.NameOnly);
				var defaultChild = defaultValueSource?.TryGetElement(child.NameOnly) as VirtualFolder;
				if (child is IEnumerableSetting container)
					RegisterNodeValues(subFolder, container, defaultChild, formatter);
				else if (child is IVirtualItemWithChildren folder)
					BuildFolderTree(subFolder, folder, defaultChild, formatter);
			}
		}

		public static void RegisterNodeValues(VirtualFolder target, IEnumerableSetting source, VirtualFolder defaultValueSource, ISettingTreeValueFormatter formatter)
		{
			foreach (IBoundSettingNode item in source.EnumerateItems())
			{
				if (item is IEnumerableSetting subContainer)
					RegisterNodeValues(target.ProvideSubfolder(subContainer.Name), subContainer, defaultValueSource?.TryGetElement(subContainer.Name) as VirtualFolder, formatter);
				else if (item is ISettingBase setting)
				{
					VirtualPathElement element;
					// Link values from the loaded tree are copied back unchanged, since the
					// formatter cannot produce them from the live value.
					if (defaultValueSource?.TryGetElement(item.Name) is SettingsTree.ISettingElement rawValue && rawValue.IsLink)
						element = SettingsTree.CreateElement(rawValue.Value, true);
					else
					{
						var currentValue = formatter.NodeValueToString(item);
						// Nodes of types the formatter does not handle produce null and are left
						// out of the output.
						if (currentValue == null)
							continue;
						element = SettingsTree.CreateElement(currentValue, false);
					}

					target.RegisterElementRecursively(item.Name, element, VirtualFolder.ElementReplacementPolicy.Throw);
				}
			}
		}
	}

	protected class SettingTreeValueFormatter : ISettingTreeValueFormatter
	{
		/// <summary>
		/// Example: an int node holding 42 gives "42", and a bool node gives "True". DateTime text
		/// follows the current culture on both write and parse.
		/// </summary>
		public virtual string NodeValueToString(IBoundSettingNode node)
		{
			if (node is ISettingValueNode<int> intNode)
				return intNode.Value.ToString();
			if (node is ISettingValueNode<bool> boolNode)
				return boolNode.Value.ToString();
			if (node is ISettingValueNode<string> stringNode)
				return stringNode.Value;
			if (node is ISettingValueNode<DateTime> dateNode)
				return dateNode.Value.ToString();
			if (node is ISettingValue enumNode)
				return enumNode.Value.ToString();
			return null;
		}

		public virtual void TrySetNodeValue(IBoundSettingNode node, string value)
		{
			// Checks run in a fixed order, and the first matching node type whose text parses
			// wins. Text that fails to parse leaves the node unchanged.
			if (node is ISettingValueNode<string> stringNode)
			{
				stringNode.Value = value;
				return;
			}
			if (node is ISettingValueNode<int> intNode && int.TryParse(value, out var intValue))
			{
				intNode.Value = intValue;
				return;
			}
			if (node is ISettingValueNode<bool> boolNode && bool.TryParse(value, out var boolValue))
			{
				boolNode.Value = boolValue;
				return;
			}
			if (node is ISettingValueNode<DateTime> dateNode && DateTime.TryParse(value, out var dateValue))
			{
				dateNode.Value = dateValue;
				return;
			}
			// Enum.Parse accepts names and numeric text. An unknown name or a null value throws
			// and is swallowed, so the node keeps its value.
			if (node is ISettingValue enumNode)
			{
				try
				{
					enumNode.Value = Enum.Parse(enumNode.EnumType, value);
				}
				catch
				{ }
			}
		}
	}
}
