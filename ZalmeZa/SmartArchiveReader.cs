/*
 * Reads an archive file: the constructor validates the header and loads the whole entry directory
 * into memory, turning each fixed-size record and its extras into an Entry through the overridable
 * CreateEntry. Entry content is read through a fresh FileStream per OpenContent call, cut to the
 * entry's byte range by SubStream and optionally wrapped in a decoder. If the last entry carries
 * IsAlias, its size runs to the end of the file, it may be opened for writing, and streams for
 * other entries share read-write access. TypedArchiveReader ties the content type to a .NET type
 * and matches entries by their CRC field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

//File-reading API
public class SmartArchiveReader : IDisposable
{
    private readonly string path;
    private readonly Entry _AliasEntry;
    private Stream Accessor;
    private bool _IsDiskSeekable;

    protected readonly ArchiveFormat.ArchiveHeader header;
    protected readonly Entry[] entries;

    public string Name => header.Name;
    public long BaseLength => Accessor.Length;
    public Guid ContentTypeId => header.ContentTypeId;

		/// <summary>
		/// Returns null for files older than version 2; otherwise it reads the mutable area that
		/// TryReadVersion leaves the stream positioned at, in one Read call that must return every
		/// byte.
		/// </summary>
		public static byte[] ReadMutableArea(string path)
		{
			using (var str = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
                if (!ArchiveFormat.ArchiveHeader.TryReadVersion(str, out var mutableAreaSize))
                    return null;
                var data = new byte[mutableAreaSize];

		        var read = str.Read(data, 0, data.Length);

		        if (read != data.Length)
			        throw new Exception("Failed to read mutable area");

				return data;
			}

		}

		/// <summary>
		/// TryReadVersion runs first to check the signature and the mutable-area size against the
		/// file length, then the stream is rewound so Read can decode the full header from offset
		/// 0. A requiredContentType of Guid.Empty accepts any content type.
		/// </summary>
		public SmartArchiveReader(string path, Guid requiredContentType)
		{
			try
			{
				this.path = path;
			    Accessor = OpenShared(null);

				ArchiveFormat.ArchiveHeader.TryReadVersion(Accessor, out _);
				Accessor.Position = 0;

				header = ArchiveFormat.ArchiveHeader.Read(new BinaryStreamReader(Accessor, false), true);
			    if (header.FormatVersion > 2)
				    throw new Exception("Mismatching format version: " + header.FormatVersion);

				if (header.ContentTypeId != requiredContentType && requiredContentType != Guid.Empty)
					throw new Exception("Mismatching content type GUID: " + header.ContentTypeId);

                // Written as a subtraction so offset plus size cannot overflow; with a 1000-byte
                // file and a 200-byte directory, offsets 0 to 800 pass.
                if (header.DirectoryOffset < 0 || header.DirectorySize < 0 || header.DirectoryOffset > Accessor.Length - header.DirectorySize)
                    throw new Exception("The archive area directory extends beyond the end of the file");

                // The product is taken in long so a huge count cannot wrap; a 100-byte directory
                // admits at most 3 records of 32 bytes.
                if (header.EntryCount < 0 || (long)header.EntryCount * ArchiveFormat.EntryRecord.RecordSize > header.DirectorySize)
                    throw new Exception("Invalid archive entry count: " + header.EntryCount);

                //Just read the area directory and store it in memory

                Accessor.Position = header.DirectoryOffset;

				var byAreas = new byte[header.DirectorySize];

				if (Accessor.Read(byAreas, 0, byAreas.Length) != byAreas.Length)
					throw new Exception("Failed to read the archive area directory");

				entries = new Entry[header.EntryCount];

				for (int n = 0; n < entries.Length; n++)
				{
					// Name offsets in each record are relative to the start of this in-memory
					// directory buffer.
					var ut = ArchiveFormat.EntryRecord.Parse(byAreas, n * ArchiveFormat.EntryRecord.RecordSize, header.EntrySize);

					entries[n] = CreateEntry(ut, ut.ReadExtras(byAreas));
				}
                var lastEntry = entries?.LastOrDefault();

                // Only the last entry can become the alias entry; an IsAlias flag on an earlier
                // entry is not tracked here.
                if (lastEntry?.IsAlias == true)
				    _AliasEntry = lastEntry;
			}
			catch
			{
				// The accessor is closed before rethrowing, since a failed constructor leaves no
				// object for the caller to dispose.
				DisposeHelper.Dispose(ref Accessor);
				throw;
			}
		}

    public byte[] Metadata => header.MutableData;

    /// <summary>
    /// Called once per record while the base constructor runs, so overrides cannot rely on state
    /// that a derived constructor sets.
    /// </summary>
    protected virtual Entry CreateEntry(ArchiveFormat.EntryRecord ut, ArchiveFormat.EntryRecord.EntryExtras md)
		{
			return new Entry(this, ut, md);
        }

    /// <summary>
    /// Returns a new FileStream the caller owns. For the alias entry it first, once only, replaces
    /// Accessor with a fresh read-only stream sharing ReadWrite, then opens the file with write
    /// access when enableWrite is set; other entries get a read-only stream that lets writers share
    /// only when an alias entry exists. The constructor calls this with null before _AliasEntry is
    /// known, so Accessor starts with FileShare.Read.
    /// </summary>
    Stream OpenShared(Entry entry, bool enableWrite = false)
    {
        if (entry != null && entry == _AliasEntry)
        {
            if (!_IsDiskSeekable)
            {
                var seekableStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                DisposeHelper.Dispose(ref Accessor);
                Accessor = seekableStream;
                _IsDiskSeekable = true;
            }
            
            return new FileStream(path, FileMode.Open, enableWrite ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
        }
        else
            return new FileStream(path, FileMode.Open, FileAccess.Read, _AliasEntry != null ? FileShare.ReadWrite : FileShare.Read);
    }

    /// <summary>
    /// Closes only Accessor; streams returned by OpenContent are disposed by their callers.
    /// </summary>
    public void Dispose()
    {
        Accessor.Dispose();
    }

    public IEnumerable<Entry> Entries => entries;


    public class Entry
    {
        private SmartArchiveReader _container;
        protected ArchiveFormat.EntryRecord _fields;
        public readonly ArchiveFormat.EntryRecord.EntryExtras info;
        public string EntryName => info.Name;
        public ArchiveFormat.EntryType Kind => (ArchiveFormat.EntryType)_fields.EntryKind;
        public ushort Revision => _fields.Revision;
        public ArchiveFormat.EntryFlags Flags => _fields.Flags;
        /// <summary>
        /// An alias entry's size is the current file length minus its data offset, so it follows
        /// the file as it grows, and DataSize is ignored for it.
        /// </summary>
        public long Size => !IsAlias ? _fields.DataSize : _container.BaseLength - _fields.DataOffset;
        public int Crc => (int)_fields.Crc;
        public bool IsAlias => HasFlag(ArchiveFormat.EntryFlags.IsAlias);

        public bool HasFlag(ArchiveFormat.EntryFlags flag)
        {
            return (Flags & flag) != 0;
        }

        public Entry(SmartArchiveReader container, ArchiveFormat.EntryRecord fields, ArchiveFormat.EntryRecord.EntryExtras info)
		    {
			    _container = container;
			    _fields = fields;
                this.info = info;
		    }

        /// <summary>
        /// Picks a decoder before touching the file: with HasSize set and a factory given, the XZ
        /// decoder is required; otherwise the Compressed flag selects the factory's default decoder
        /// or GzipCodec. The raw data is a SubStream over a new file stream, open-ended (-1) for
        /// the alias entry. With a decoder, the returned stream reports info.UncompressedSize as
        /// its Length and disposes the raw stream with itself; without one, the raw SubStream is
        /// returned.
        /// </summary>
        public Stream OpenContent(IStreamFactory decompressors = null, bool enableWrite = false)
		    {
            IStreamOpener compressionStream = null;

            if ((Flags & ArchiveFormat.EntryFlags.HasSize) != 0 && decompressors != null)
            {
                compressionStream = decompressors.CreateStream(ArchiveFormat.DecompressorKind.Xz) ?? throw new Exception("Failed to locate the XZ decompressor");
            }
            else if ((Flags & ArchiveFormat.EntryFlags.Compressed) != 0)
            {
                compressionStream = (decompressors != null ? decompressors.CreateStream(ArchiveFormat.DecompressorKind.Default) : null) ?? new GzipCodec();
            }

            var rawStream = new SubStream(_container.OpenShared(this, enableWrite), _fields.DataOffset, IsAlias ? -1 : _fields.DataSize, EntryName, true);

			    Stream rv;

			    if (compressionStream != null)
				    try
				    {
				        var baseStream = compressionStream.Open(rawStream);

                        if (baseStream == null)
                            throw new Exception("Failed to start decompression");
                        rv = new DecompressedReadStream(baseStream, true, info.UncompressedSize ?? throw new Exception("Unspecified uncompressed size"), rawStream);
                        }
				    catch
				    {
					    // If building the decoder fails, the raw stream, and with it its file
					    // handle, is released before rethrowing.
					    DisposeHelper.Dispose(ref rawStream);
					    throw;
				    }
			    else
				    return rawStream;
			    return rv;
		    }

        /// <summary>
        /// Opens the content with no factory, so a Compressed entry is decoded only through the
        /// GzipCodec fallback.
        /// </summary>
        public ArchiveReader OpenIndexedStore(IStreamFactory container)
		    {
			    if (Kind != ArchiveFormat.EntryType.IndexedObjectStore)
				    throw new Exception(EntryName + " is not an indexed object storage");
			    return new ArchiveReader(OpenContent(null, false), container);
		    }

        public StringTableReader<T> ReadObjects<T>()
            {
                if (Kind != ArchiveFormat.EntryType.ObjectStore)
                    throw new Exception(EntryName + " is not an indexed object storage");
                return new StringTableReader<T>(ReadBytes(null));
            }

        /// <summary>
        /// Relies on Length, which for decoded content is the recorded uncompressed size. Reads
        /// repeat until the buffer is full or a read returns 0, a short total throws, and content
        /// over int.MaxValue bytes is refused.
        /// </summary>
        public byte[] ReadBytes(IStreamFactory decompressors = null)
        {
		    using (var str = OpenContent(decompressors, false))
            {
                if (str.Length > int.MaxValue)
                    throw new Exception("Area too large to read");
                var byArea = new byte[(int)str.Length];
                int total = 0, done;
                while (total < byArea.Length && (done = str.Read(byArea, total, byArea.Length - total)) > 0)
                    total += done;
                if (total != byArea.Length)
                    throw new Exception("Failed to read area");
                return byArea;
                }
        }

        public override string ToString()
        {
            return EntryName;
        }
    }
}


public class TypedArchiveReader<TObjectType> : SmartArchiveReader
{
    /// <summary>
    /// The required content type is the GUID .NET reports for TObjectType, so files written for
    /// another content type are rejected.
    /// </summary>
    public TypedArchiveReader(string path) : base(path, typeof(TObjectType).GUID)
    {
    }

    protected override Entry CreateEntry(ArchiveFormat.EntryRecord ut, ArchiveFormat.EntryRecord.EntryExtras md)
	    {
		    return new ContainerSection(this, ut, md);
	    }

    /// <summary>
    /// Hides the base Entries; a reference typed as SmartArchiveReader still sees the plain Entry
    /// sequence.
    /// </summary>
    public new IEnumerable<ContainerSection> Entries => entries.OfType<ContainerSection>();

    /// <summary>
    /// Linear scan returning the first entry whose Value equals obj, or null when none does.
    /// </summary>
    public ContainerSection FindEntry(TObjectType obj)
    {
	    return Entries.FirstOrDefault((a) => a.Value.Equals(obj));
    }

    public ContainerSection FindEntry(TObjectType obj, string exceptionIfNotFound)
	    {
            return FindEntry(obj) ?? throw new Exception(exceptionIfNotFound);
        }

    public class ContainerSection : Entry
    {
        public ContainerSection(SmartArchiveReader container, ArchiveFormat.EntryRecord fields, ArchiveFormat.EntryRecord.EntryExtras info) : base(container, fields, info)
        {
        }

        /// <summary>
        /// The CRC field is boxed as int and cast, so a TObjectType that a boxed int cannot be cast
        /// to throws InvalidCastException.
        /// </summary>
        public TObjectType Value => (TObjectType)(object)Crc;
    }
}


/// <summary>
/// Read-only, forward-only wrapper whose Read goes straight to the decoder and whose Length is the
/// size given at construction rather than counted from the data. Disposal releases the decoder when
/// asked, then the dependencies, such as the raw file window, through DisposeHelper.DisposeEach.
/// </summary>
public class DecompressedReadStream : Stream
{
    private IByteReader _Parent;
    private readonly bool _DisposeParent;
    private IDisposable[] _Dependencies;
    private readonly long _Length;
        
    public DecompressedReadStream(IByteReader parent, bool disposeParent, long length, params IDisposable[] dependencies)
    {
        _Parent = parent;
        _DisposeParent = disposeParent;
        _Length = length;
        _Dependencies = dependencies;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (_DisposeParent)
            DisposeHelper.Dispose(ref _Parent);
        DisposeHelper.DisposeEach(_Dependencies);
    }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length => _Length;

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count) => _Parent.Read(buffer, offset, count);

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }
}
