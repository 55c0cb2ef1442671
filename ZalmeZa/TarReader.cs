using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Reads a tar stream (ustar, with GNU long names) and writes its files and directories to a
/// file store (a null stream from the store skips the file). Symbolic and hard links are not made
/// here: they are returned, for the store to make once every file is in place. TarFileStream,
/// when set, is the stream whose position shows the progress.
/// </summary>
public class TarReader
{
	const int BlockSize = 512;

	readonly Stream _Source;
	readonly IFileStore _Store;

	long _Offset;
	int _FileIndex;
	long _FileBytes;

	public Stream TarFileStream { get; set; }

	/// <summary>
	/// Gives files and directories the modification times that the archive holds.
	/// </summary>
	public bool PreserveTimestamps { get; set; }

	/// <summary>
	/// Hears of each file as it is written: whether it was skipped, its name and size, where it
	/// starts in the tar stream, its index and how many of its bytes are done.
	/// </summary>
	public ProgressHandler Progress { get; set; }

	public delegate void ProgressHandler(bool skipped, string path, long entrySize, long entryOffset, int fileIndex, long entryProgress);

	public TarReader(Stream source, IFileStore store)
	{
		_Source = source;
		_Store = store;
	}

	/// <summary>
	/// With stripFirstSegment, the top-level directory is removed from every name.
	/// </summary>
	public List<ArchiveEntry> ReadEntries(bool stripFirstSegment) => ParseSourceTarball(stripFirstSegment);

	public List<ArchiveEntry> ParseSourceTarball(bool stripFirstSegment)
	{
		var links = new List<ArchiveEntry>();
		var header = new byte[BlockSize];
		string longName = null, longLink = null;
		while (ReadBlock(header))
		{
			if (IsZero(header))
				break;
			string name = longName ?? ReadString(header, 0, 100);
			string prefix = ReadString(header, 345, 155);
			if (longName == null && prefix.Length > 0 && ReadString(header, 257, 5) == "ustar")
				name = prefix + "/" + name;
			string linkName = longLink ?? ReadString(header, 157, 100);
			longName = longLink = null;
			long size = ReadOctal(header, 124, 12);
			DateTime modified = EpochTime.UnixStartTime.AddSeconds(ReadOctal(header, 136, 12));
			char type = (char)header[156];

			if (type == 'L' || type == 'K')
			{
				string text = Encoding.UTF8.GetString(ReadData(size)).TrimEnd('\0');
				if (type == 'L')
					longName = text;
				else
					longLink = text;
				continue;
			}

			if (stripFirstSegment)
				ArchiveExtractor.StripFirstSegment(null, ref name);
			name = name.TrimEnd('/');

			if (type == '5')
			{
				// With its trailing separator, a store that strips the first segment takes the
				// top folder for its own root.
				if (name.Length > 0)
					_Store.SetModified(name + "/", PreserveTimestamps ? modified : default(DateTime));
			}
			else if (type == '1' || type == '2')
				links.Add(new ArchiveEntry { path = name, linkTarget = linkName, modifiedTime = modified, usesRoot = linkName.StartsWith("/") });
			else if (type == '0' || type == '\0' || type == '7')
			{
				long entryOffset = _Offset;
				int fileIndex = _FileIndex++;
				_FileBytes += size;
				using (Stream output = _Store.OpenRead(name, (int)Math.Min(size, int.MaxValue)))
				{
					CopyData(size, output);
					Progress?.Invoke(output == null, name, size, entryOffset, fileIndex, size);
				}
				if (PreserveTimestamps)
					_Store.SetModified(name, modified);
				if (TarFileStream != null && TarFileStream.CanSeek)
					_Store.Truncate(name, TarFileStream.Position, TarFileStream.Length);
			}
			else
				ReadData(size);
		}
		return links;
	}

	/// <summary>
	/// Adds the files read so far and their bytes to the statistics; null statistics are left
	/// alone.
	/// </summary>
	public void UpdateStatistics(DirectoryStatistics statistics)
	{
		if (statistics == null)
			return;
		statistics.TotalFiles += _FileIndex;
		statistics.TotalBytes += _FileBytes;
	}

	bool ReadBlock(byte[] block)
	{
		int done = _Source.ReadFully(block, 0, BlockSize);
		_Offset += done;
		if (done == 0)
			return false;
		if (done < BlockSize)
			throw new EndOfStreamException("Truncated tar header");
		return true;
	}

	byte[] ReadData(long size)
	{
		var data = new MemoryStream();
		CopyData(size, data);
		return data.ToArray();
	}

	/// <summary>
	/// Copies size bytes to output (null skips them) and then skips the padding to the next block.
	/// </summary>
	void CopyData(long size, Stream output)
	{
		var buffer = new byte[BlockSize * 64];
		long padded = (size + BlockSize - 1) / BlockSize * BlockSize;
		for (long done = 0; done < padded;)
		{
			int chunk = (int)Math.Min(buffer.Length, padded - done);
			int read = _Source.ReadFully(buffer, 0, chunk);
			_Offset += read;
			if (read < chunk)
				throw new EndOfStreamException("Truncated tar entry");
			if (output != null && done < size)
				output.Write(buffer, 0, (int)Math.Min(chunk, size - done));
			done += chunk;
		}
	}

	static bool IsZero(byte[] block)
	{
		foreach (byte b in block)
			if (b != 0)
				return false;
		return true;
	}

	static string ReadString(byte[] block, int offset, int length)
	{
		int end = offset;
		while (end < offset + length && block[end] != 0)
			end++;
		return Encoding.UTF8.GetString(block, offset, end - offset);
	}

	static long ReadOctal(byte[] block, int offset, int length)
	{
		long value = 0;
		for (int i = offset; i < offset + length; i++)
		{
			byte b = block[i];
			if (b >= (byte)'0' && b <= (byte)'7')
				value = value * 8 + (b - '0');
			else if (b != (byte)' ' || value != 0)
				break;
		}
		return value;
	}
}
