/*
 * Caches a symbol table and an opened DWARF ELF file for each source, and tells registered
 * processors when entries are added or removed. CreateEntry builds a CacheEntry and runs an Attach
 * transition, which swaps in a fresh LoadState, asks each processor which buffer options it needs,
 * loads through Acquire, and adds the entry to the owner's list; Close runs a Detach transition
 * that removes and disposes it. Each LoadState is reference-counted: the entry holds one reference
 * and each handle from Acquire holds another. The entry and processor lists are locked and copied
 * before being walked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia;
using MeldeTia.Tools;

public class DwarfUnitCache : IStatusHost, IFactoryRunner, IDisposable
{
	/// <summary>
	/// Interval passed to TimeHelpers.HasElapsed between source timestamp checks, used only for
	/// entries opened with ShareFlags.Write.
	/// </summary>
	private const int TimestampCheckInterval = 1000;

	public readonly DwarfSymbolLocator Log;

	/// <summary>
	/// Incremented once per transition, after the entry list changes and before processors are
	/// notified.
	/// </summary>
	private int _Revision;
	public int Revision
	{
		get { return _Revision; }
		private set { _Revision = value; }
	}

	public OperationStatusReporter StatusReporter
	{
		get { return _StatusReporter; }
	}

	/// <summary>
	/// Returns a copy taken under the list lock, so callers can enumerate it while entries attach
	/// or detach.
	/// </summary>
	public IFileContext[] Messages
	{
		get
		{
			lock (_Entries)
				return _Entries.ToArray();
		}
	}

	private List<CacheEntry> _Entries = new List<CacheEntry>();
	private readonly OperationStatusReporter _StatusReporter = new OperationStatusReporter();
	private List<IMarshalService> _Processors = new List<IMarshalService>();

	public DwarfUnitCache(DwarfSymbolLocator log)
	{
		Log = log;
		StatusReporter.DebugLineHandler += log.OnMessageLogged;
	}

	public void AddProcessor(IMarshalService processor)
	{
		lock (_Processors)
			_Processors.Add(processor);
	}

	/// <summary>
	/// The entry shows up in Messages and FindEntryByTag only after its Attach transition has
	/// acquired a scope; if loading throws, the error is logged and the entry is returned
	/// unregistered.
	/// </summary>
	public IResponseBuilder CreateEntry(IStorageProvider source, ItemSet items, ShareFlags flags, object tag = null)
	{
		CacheEntry entry = new CacheEntry(this, source, flags, tag);
		entry.Transition(items, CacheEntry.TransitionKind.Attach);
		return entry;
	}

	/// <summary>
	/// Drops each entry's own state reference, then disposes the status reporter; the entries stay
	/// in the list.
	/// </summary>
	public void Dispose()
	{
		foreach (CacheEntry entry in _Entries)
			entry?.Dispose();
		StatusReporter.Dispose();
	}

	/// <summary>
	/// Returns the first registered entry whose Tag is a T, or null if none matches.
	/// </summary>
	public CacheEntry FindEntryByTag<T>()
	{
		lock (_Entries)
			return _Entries.FirstOrDefault(e => e.Tag is T);
	}

	/// <summary>
	/// Forces a load of every registered entry by acquiring a scope and releasing it at once. Write
	/// makes LoadState.Load build the full symbol table, while None gives the narrower view;
	/// neither has Read set, so Load does not return early.
	/// </summary>
	public void LoadAll(bool full)
	{
		CacheEntry[] entries;
		lock (_Entries)
			entries = _Entries.ToArray();

		foreach (CacheEntry entry in entries)
		{
			using (entry.Acquire(full ? BufferOptions.Write : BufferOptions.None))
			{
			}
		}
	}

	public class EntryEventArgs : EventArgs
	{
		public readonly CacheEntry Entry;
		public bool IsChanged;

		public EntryEventArgs(CacheEntry entry, bool isChanged)
		{
			Entry = entry;
			IsChanged = isChanged;
		}
	}

	private class UnitProgressHandler : IErrorHandler
	{
		private IProgressReporter _Progress;
		private string _FullName;
		private string _DisplayName;
		private DwarfSymbolLocator _Log;

		public UnitProgressHandler(string name, IProgressReporter progress, DwarfSymbolLocator log)
		{
			_Progress = progress;
			_Log = log;
			_FullName = name;
			_DisplayName = NameSanitizer.Sanitize(name);
		}

		/// <summary>
		/// Copies the reporter's abort request into abort before each unit; with no reporter, abort
		/// stays false. No session is returned.
		/// </summary>
		public IScopedSession Handle(CompilationUnit unit, int index, int total, ref bool abort)
		{
			abort = _Progress?.AbortRequested ?? false;
			_Progress?.ReportRatio("Analyzing " + _DisplayName + "...", index, total);
			(_Progress as IDebugLogger)?.ReportDebugLine(string.Format("Processing compilation unit #{0}/{1} @0x{2:x8}...", index, total, unit.UnitOffset), RetryMode.Never);
			return null;
		}

		/// <summary>
		/// Logs the failure under the full source name and always returns true.
		/// </summary>
		public bool ShouldRetry(CompilationUnit unit, Exception ex)
		{
			_Log.OnErrorOccurred(ex, "failed to parse DWARF TU symbols in " + _FullName);
			return true;
		}

		public void Log(string message)
		{
			(_Progress as IDebugLogger)?.ReportDebugLine(message, RetryMode.Never);
		}
	}

	/// <summary>
	/// One cached source. _State is swapped or cleared under _Lock, and Acquire takes its reference
	/// under the same lock, so a handle never picks up a state whose count has already dropped to
	/// zero.
	/// </summary>
	public class CacheEntry : IDisposable, IResponseBuilder, IFileContext
	{
		public readonly IStorageProvider Source;
		private readonly ShareFlags _Flags;
		private readonly object _Tag;
		private LoadState _State;
		private readonly DwarfUnitCache _Owner;

		public ShareFlags Flags
		{
			get { return _Flags; }
		}

		public DateTime GetTimestamp()
		{
			return Source.GetTimestamp();
		}

		public object Tag
		{
			get { return _Tag; }
		}

		public string Name
		{
			get { return Source.Path; }
		}

		public string SourcePath
		{
			get { return Source.Name; }
		}

		private object _Lock = new object();

		public CacheEntry(DwarfUnitCache owner, IStorageProvider source, ShareFlags flags, object tag = null)
		{
			_Owner = owner;
			_State = new LoadState(this, null);
			Source = source;
			_Flags = flags;
			_Tag = tag;
		}

		/// <summary>
		/// Clears _State under the lock and drops the entry's own reference outside it; the file
		/// stays open until every outstanding handle is disposed. A second call finds null and does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			LoadState state;
			lock (_Lock)
				state = Interlocked.Exchange(ref _State, null);
			state?.Release();
		}

		void IResponseBuilder.Close()
		{
			Transition(null, TransitionKind.Detach);
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Returns null once the entry is disposed. With Append, the handle also holds the monitor
		/// on the opened file until it is disposed; because Monitor must be exited on the thread
		/// that entered it, that handle has to be disposed on the acquiring thread. On a load
		/// failure the handle is disposed, returning its reference, before the exception is
		/// rethrown.
		/// </summary>
		public IScopeContext Acquire(BufferOptions options = BufferOptions.None)
		{
			LoadState.LoadHandle handle;
			lock (_Lock)
				handle = _State?.Acquire();

			if (handle == null)
				return null;

			try
			{
				handle.State.Load(options);
				if ((options & BufferOptions.Append) != 0)
					handle.LockCompiled();
				return handle;
			}
			catch
			{
				handle.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Reads the table from the cache file at Source.Extension when that is set. Otherwise, or
		/// if the read fails, it parses the source and tries to write the result back to that path.
		/// full widens access to protected and private members and adds view flags;
		/// ShareFlags.Delete adds internal access.
		/// </summary>
		private ElfSymbolTable LoadSymbols(IProgressReporter progress, bool full, ElfSectionFilter[] filters)
		{
			AccessLevel access = AccessLevel.Public;
			ViewFlags view = ViewFlags.Enabled | ViewFlags.Selected;
			if (full)
			{
				access |= AccessLevel.Protected | AccessLevel.Private;
				view |= ViewFlags.Hidden | ViewFlags.ReadOnly | ViewFlags.Modified;
				view |= ViewFlags.Pinned | ViewFlags.Dirty;
			}

			if ((Flags & ShareFlags.Delete) != 0)
				access |= AccessLevel.Internal;

			long timestamp = Source.GetTimestamp().ToFileTimeUtc();
			string cachePath = Source.Extension;
			if (cachePath != null)
			{
				try
				{
					using (FileStream stream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						progress?.ReportProgress("Loading cache...", null);
						return ElfSymbolTable.Load(stream, timestamp, access, view, filters);
					}
				}
				catch (Exception ex)
				{
					_Owner?.Log.OnErrorOccurred(ex, "failed to load " + cachePath);
				}
			}

			using (DwarfElfFile file = new DwarfElfFile(Source.OpenStream(progress), null, true, filters, null, false))
			{
				progress?.ReportProgress("Loading " + Name + "...", null);
				ElfSymbolTable table = file.BuildSymbolTable(access, view, SymbolFilter.All, _Owner.Log, new UnitProgressHandler(Name, progress, _Owner.Log));
				// Saving is skipped when an abort was requested, so a table from an aborted run is
				// not written; a failed write is only logged, and the parsed table is still
				// returned.
				if (cachePath != null && (progress == null || !progress.AbortRequested))
				{
					try
					{
						using (FileStream stream = new FileStream(cachePath, FileMode.Create, FileAccess.ReadWrite))
							table.Save(stream, view, timestamp);
					}
					catch (Exception ex)
					{
						_Owner?.Log.OnErrorOccurred(ex, "failed to build " + cachePath);
					}
				}
				return table;
			}
		}

		public void Transition(ItemSet items)
		{
			Transition(items, TransitionKind.None);
		}

		/// <summary>
		/// Non-null items replace the current LoadState, and null items only mark it inactive. The
		/// replaced state is released outside the lock, so open handles keep it alive until they
		/// are disposed.
		/// </summary>
		public void Transition(ItemSet items, TransitionKind kind)
		{
			LoadState previous = null;
			lock (_Lock)
			{
				if (items == null)
					_State?.Deactivate();
				else
					previous = Interlocked.Exchange(ref _State, new LoadState(this, items));
			}
			previous?.Release();

			BufferOptions options = BufferOptions.Read;
			CacheEntryChange change;
			// New items count as Added; null items with Attach give None, and any other call with
			// null items gives Removed.
			if (items != null)
				change = CacheEntryChange.Added;
			else if (kind == TransitionKind.Attach)
				change = CacheEntryChange.None;
			else if (kind == TransitionKind.Detach)
				change = CacheEntryChange.Removed;
			else
				change = CacheEntryChange.Removed;

			IMarshalService[] processors;
			lock (_Owner._Processors)
				processors = _Owner._Processors.ToArray();

			// Here Read means no load, because LoadState.Load returns at once when Read is set.
			// Read stays only if every processor requires it, and Write is added if any processor
			// requires it. Example: one processor returning Read and another returning Write leave
			// Write alone, so a full load runs. For Removed no processor is asked, and the options
			// stay Read.
			if (change == CacheEntryChange.Added || change == CacheEntryChange.None)
			{
				foreach (IMarshalService processor in processors)
				{
					BufferOptions required = processor.GetBufferOptions(this, change);
					// Write is added whenever a processor's required options include Write.
					if ((required & BufferOptions.Write) == BufferOptions.Write)
						options |= BufferOptions.Write;
					if ((required & BufferOptions.Read) == 0)
						options &= ~BufferOptions.Read;
				}
			}

			try
			{
				using (IScopeContext scope = Acquire(options))
				{
					if (kind == TransitionKind.Attach)
					{
						// Added to the owner list only once scope was acquired; a throw here skips
						// registration, and the error goes to the log.
						lock (_Owner._Entries)
							_Owner._Entries.Add(this);
					}
					else if (kind == TransitionKind.Detach)
					{
						lock (_Owner._Entries)
							_Owner._Entries.Remove(this);
					}

					// scope may be null if the entry was disposed before Acquire; processors still
					// receive it along with the change.
					_Owner.Revision++;
					foreach (IMarshalService processor in processors)
						processor.Release(scope, change);
				}
			}
			catch (Exception ex)
			{
				_Owner.Log.OnErrorOccurred(ex, "failed to update " + Name);
			}

			if (kind == TransitionKind.Detach)
				Dispose();
		}

		/// <summary>
		/// _RefCount starts at one for the entry's own reference, and each handle adds one. The
		/// opened file is disposed when the count reaches zero.
		/// </summary>
		private class LoadState
		{
			private readonly CacheEntry _Entry;
			private readonly ItemSet _Items;
			private bool _Active;
			private DwarfElfFile _File;
			private ElfSymbolTable _Symbols;
			private bool _LoadedFull;
			private DateTime _SourceTimestamp;
			private DateTime _LastCheckTime;
			private int _RefCount = 1;

			public LoadState(CacheEntry entry, ItemSet items)
			{
				_Entry = entry;
				_Items = items;
				_Active = items != null;
			}

			public void Release()
			{
				if (Interlocked.Decrement(ref _RefCount) == 0)
					DisposeHelper.Dispose(ref _File);
			}

			/// <summary>
			/// Runs under lock(this), so two handles on one state load once rather than twice.
			/// After loading, the table's recorded sections replace the item filters when
			/// available. The file is reopened only if none is open or IsUpToDate disposed it, and
			/// ShareFlags.Write opens it in memory.
			/// </summary>
			public void Load(BufferOptions options)
			{
				if ((options & BufferOptions.Read) != 0)
					return;

				bool full = (options & BufferOptions.Write) != 0;
				lock (this)
				{
					if (IsUpToDate(full))
						return;

					using (IDebugLogger progress = _Entry._Owner.StatusReporter.BeginTrackingProgress("Loading " + _Entry.Source.Path + "...", null, 0))
					{
						_Symbols = _Entry.LoadSymbols(progress, full, _Items?.Items);
						ElfSectionFilter[] filters = _Items?.Items;
						SectionWrapper[] sections;
						if (_Symbols.TryGetSections(out sections))
							filters = DataExtensions.ArraySelect(sections, s => new ElfSectionFilter(s.Name, s.Address));

						ElfReader.ReadOptions readOptions = ElfReader.ReadOptions.DefaultBuffered;
						if ((_Entry.Flags & ShareFlags.Write) != 0)
							readOptions = ElfReader.ReadOptions.InMemory;

						_SourceTimestamp = _Entry.Source.GetTimestamp();
						_LastCheckTime = DateTime.Now;
						if (_File == null)
							_File = new DwarfElfFile(_Entry.Source.OpenStream(progress), readOptions, true, filters, null, false);
						_LoadedFull = full;
					}
				}
			}

			/// <summary>
			/// False when nothing is loaded, or when a full load is needed after a partial one.
			/// Sources without ShareFlags.Write are never rechecked, and others compare timestamps
			/// at most once per TimestampCheckInterval. A changed timestamp disposes the file so
			/// Load reopens it.
			/// </summary>
			private bool IsUpToDate(bool full)
			{
				if (_Symbols == null || (full && !_LoadedFull))
					return false;

				if ((_Entry.Flags & ShareFlags.Write) == 0 || !TimeHelpers.HasElapsed(_LastCheckTime, TimestampCheckInterval))
					return true;

				if (_Entry.Source.GetTimestamp() == _SourceTimestamp)
				{
					_LastCheckTime = DateTime.Now;
					return true;
				}

				DisposeHelper.Dispose(ref _File);
				return false;
			}

			public void Deactivate()
			{
				_Active = false;
			}

			public LoadHandle Acquire()
			{
				Interlocked.Increment(ref _RefCount);
				return new LoadHandle(this);
			}

			/// <summary>
			/// Scope returned by Acquire; Cache and Timestamp read the shared state live rather
			/// than a copy.
			/// </summary>
			public class LoadHandle : IScopeContext, IDisposable
			{
				private LoadState _State;
				private int _Locked;
				private DwarfElfFile _Compiled;

				public LoadState State
				{
					get { return _State; }
				}

				public LoadHandle(LoadState state)
				{
					_State = state;
				}

				public IFileContext Entry
				{
					get { return _State._Entry; }
				}

				public ElfSymbolTable Cache
				{
					get { return _State._Symbols; }
				}

				public DwarfElfFile Compiled
				{
					get { return _Compiled; }
					private set { _Compiled = value; }
				}

				public DateTime Timestamp
				{
					get { return _State._SourceTimestamp; }
				}

				/// <summary>
				/// The exchanges make a repeated Dispose harmless: the monitor is exited and the
				/// reference released at most once.
				/// </summary>
				public void Dispose()
				{
					if (Interlocked.Exchange(ref _Locked, 0) != 0 && Compiled != null)
						Monitor.Exit(Compiled);
					Interlocked.Exchange(ref _State, null)?.Release();
				}

				/// <summary>
				/// Takes whatever file is open at the time of the call; if none is open, nothing is
				/// locked and Compiled stays null.
				/// </summary>
				internal void LockCompiled()
				{
					Compiled = _State._File;
					if (Compiled != null)
					{
						_Locked = 1;
						Monitor.Enter(Compiled);
					}
				}
			}
		}

		public enum TransitionKind
		{
			None,
			Attach,
			Detach,
		}
	}
}
