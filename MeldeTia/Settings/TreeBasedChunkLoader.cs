/*
 * Creates settings chunks that each live in their own file, named by the loader and placed inside
 * the base directory of a serialization context. Each chunk from CreateReflectableChunk is a
 * ValueChunk. It builds its object through CreateEmptyChunk only on first access, then fills it
 * from the file through SettingTreeUtil. Edits mark the chunk dirty, and TrySaveIfDirty rewrites
 * the whole file from the current values. When a registered path was given, the chunk also exposes
 * an ObservableChunkImpl whose user edits are saved at once. LoaderAwareSettings reaches these
 * chunks through IReflectableFactory<T>.
 */
using System.IO;
using MeldeTia.Text;
using MeldeTia.Tools;

namespace MeldeTia.Settings
{
	public abstract class TreeBasedChunkLoader<T> : IReflectableFactory<T> where T : class
	{
		readonly string _SettingsFileName;
		readonly string _RegisteredPath;

		/// <summary>
		/// Created on the first load or save and then shared by every chunk this loader produces.
		/// </summary>
		ISettingTreeValueFormatter _Formatter;

		public TreeBasedChunkLoader(string configFileName, string regPath)
		{
			_SettingsFileName = configFileName;
			_RegisteredPath = regPath;
		}

		protected abstract T CreateEmptyChunk(IEditableValue<T> controller);

		protected virtual void DoLoadChunk(string filePath, T target, ReflectedSettingChunkWrapper tree)
		{
			if (_Formatter == null)
				_Formatter = SettingsStoreBase.CreateDefaultFormatter();

			// When the file is missing, the chunk keeps whatever values CreateEmptyChunk put into
			// it.
			if (System.IO.File.Exists(filePath))
			{
				var root = SettingsTree.Load(filePath, false);
				// Loads with no resolver, so link entries in this file are set to null.
				SettingsStoreBase.SettingTreeUtil.ApplyFolderValues(root, tree, root.Root, null, _Formatter);
			}
		}

		protected virtual void DoSaveChunk(string filePath, T value, ReflectedSettingChunkWrapper tree)
		{
			if (_Formatter == null)
				_Formatter = SettingsStoreBase.CreateDefaultFormatter();

			var sink = new SettingsTree(false);
			// No default source is given, so values are always written in formatted form, never as
			// links.
			SettingsStoreBase.SettingTreeUtil.RegisterNodeValues(sink.Root, tree, null, _Formatter);
			sink.SaveToFile(filePath, CaptureFlags.None, null);
		}

		private class ValueChunk : IEditableValue<T>, IObservableValue<T>, IObservableChunkHolder
		{
			readonly TreeBasedChunkLoader<T> _Owner;
			readonly SettingsChunkSerializationContext _Ctx;
			readonly string _FilePath;
			T _Value;
			int _Generation;
			bool _IsDirty;
			ReflectedSettingChunkWrapper _Wrapper;
			IObservableSettingsChunk _ObservableChunk;

			public event TypedEventHandler<IObservableValue<T>, ValueChangedEventArgs<T>> ValueChanged;

			public ValueChunk(TreeBasedChunkLoader<T> owner, SettingsChunkSerializationContext ctx)
			{
				_Owner = owner;
				_Ctx = ctx;
				// Fixed at construction, so each context gets its own file path for the same file
				// name.
				_FilePath = Path.Combine(_Ctx.BaseDirectory, _Owner._SettingsFileName);
			}

			public T Value
			{
				get
				{
					if (_Value == null)
						LoadChunk();
					return _Value;
				}
			}

			public int Generation => _Generation;

			public IObservableSettingsChunk ObservableChunk
			{
				get
				{
					if (_ObservableChunk == null)
					{
						if (_Value == null)
							LoadChunk();

						_ObservableChunk = _Owner.CreateObservableChunk(this, _Wrapper);
					}
					return _ObservableChunk;
				}
			}

			/// <summary>
			/// Order matters here: the wrapper must wrap the new object before values are applied
			/// to it, and the same wrapper is kept for saving and for the observable chunk.
			/// </summary>
			void LoadChunk()
			{
				_Value = _Owner.CreateEmptyChunk(this);
				_Wrapper = new ReflectedSettingChunkWrapper(_Value, null);
				_Owner.DoLoadChunk(_FilePath, _Value, _Wrapper);
			}

			public T MarkUnsaved()
			{
				if (_Value == null)
					LoadChunk();
				_IsDirty = true;
				return _Value;
			}

			public void NotifyValueChanged()
			{
				_IsDirty = true;
				_Generation++;
				ValueChanged?.Invoke(this, new ValueChangedEventArgs<T>(_Value, _Generation));
			}

			public void TrySaveIfDirty()
			{
				// A chunk that was never loaded has nothing to write, so it is skipped even when
				// it is marked dirty.
				if (!_IsDirty || _Value == null)
					return;
				
				_Owner.DoSaveChunk(_FilePath, _Value, _Wrapper);
				_IsDirty = false;
			}
		}

		class ObservableChunkImpl : IObservableSettingsChunk
		{
			readonly TreeBasedChunkLoader<T> _Loader;
			readonly ValueChunk _ValueChunk;

			public ReflectedSettingChunkWrapper Chunk { get; }
			public string RegisteredPath { get; }

			public ObservableChunkImpl(ReflectedSettingChunkWrapper chunk, string regPath, ValueChunk valueChunk)
			{
				Chunk = chunk;
				RegisteredPath = regPath;
				_ValueChunk = valueChunk;
			}

			public void OnEditedByUser()
			{
				// Loads the chunk if needed and marks it dirty, so the save that follows writes
				// the file.
				_ValueChunk.MarkUnsaved();
				_ValueChunk.TrySaveIfDirty();
			}
		}

		public IEditableValue<T> CreateReflectableChunk(SettingsChunkSerializationContext ctx)
		{
			return new ValueChunk(this, ctx);
		}

		IObservableSettingsChunk CreateObservableChunk(ValueChunk chunk, ReflectedSettingChunkWrapper tree)
		{
			// Without a registered path no observable chunk exists, and
			// LoaderAwareSettings.GetAllChunks drops the null.
			if (_RegisteredPath == null)
				return null;
			
			return new ObservableChunkImpl(tree, _RegisteredPath, chunk);
		}
	}
}
