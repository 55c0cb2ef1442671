using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

/// <summary>
/// The entries of a zip archive, through System.IO.Compression, with their sizes and a copy of
/// one entry's data that reports its progress.
/// </summary>
public class ZipReader : IDisposable
{
	readonly ZipArchive _Archive;

	public ZipReader(Stream stream)
	{
		_Archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
		var entries = new List<Entry>();
		foreach (var entry in _Archive.Entries)
		{
			entries.Add(new Entry(entry));
			TotalCompressedSize += entry.CompressedLength;
		}
		Entries = entries.ToArray();
	}

	public Entry[] Entries { get; }

	public long TotalCompressedSize { get; }

	/// <summary>
	/// Copies the entry's data to output; progress gets the bytes copied so far and the entry's
	/// size after each block.
	/// </summary>
	public void ExtractEntry(Entry entry, Stream output, Action<long, long> progress)
	{
		var buffer = new byte[CopyProgress.BufferSize];
		long done = 0;
		using (var input = entry.Archived.Open())
		{
			int read;
			while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, read);
				done += read;
				progress?.Invoke(done, entry.UncompressedSize);
			}
		}
	}

	public void Dispose()
	{
		_Archive.Dispose();
	}

	public class Entry
	{
		internal readonly ZipArchiveEntry Archived;

		internal Entry(ZipArchiveEntry entry)
		{
			Archived = entry;
		}

		/// <summary>
		/// The name with forward slashes; a directory's keeps its trailing one.
		/// </summary>
		public string FileName => Archived.FullName.Replace('\\', '/');

		public bool IsDirectory => Archived.FullName.EndsWith("/") || Archived.FullName.EndsWith("\\");

		public long UncompressedSize => Archived.Length;

		public long CompressedSize => Archived.CompressedLength;

		public override string ToString() => FileName;
	}
}
