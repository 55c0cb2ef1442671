/*
 * Holds directory-listing records. FileMetadata carries attributes, name, file index and
 * last-write time; FileStamp reduces a file to an index plus a time for change comparison;
 * DirectoryEntry pairs metadata with its parent ExtendedPath and builds the full path through
 * Combine. Times are divided by 10,000,000, the number of 100 ns file-time ticks in a second,
 * after subtracting EpochTime.UnixStartTimeStamp.
 */
using System.IO;

public struct FileStamp
{
	public readonly long FileTime;
	public readonly long FileIndex;
	public int UnixSeconds
	{
		get
		{
			return (int)((FileTime - EpochTime.UnixStartTimeStamp) / 10000000);
		}
	}

	public int SecondsSinceEpoch { get { return UnixSeconds; } }

	/// <summary>
	/// A zero FileTime is taken to mean that no time was recorded.
	/// </summary>
	public bool HasFileTime { get { return FileTime != 0; } }
	public FileStamp(long fileIndex, int seconds)
	{
		FileTime = EpochTime.UnixStartTime.AddSeconds(seconds).ToFileTimeUtc();
		FileIndex = fileIndex;
	}

	public FileStamp(long fileIndex, long fileTime)
	{
		FileIndex = fileIndex;
		FileTime = fileTime;
	}

	public FileStamp(FileMetadata metadata)
	{
		FileTime = metadata.LastWriteTime;
		FileIndex = metadata.FileIndex;
	}

	/// <summary>
	/// Equality compares whole seconds, not raw ticks. For example, times 10,000,000 and 19,999,999
	/// ticks past the epoch both give 1 second, so with the same FileIndex the two stamps are
	/// equal.
	/// </summary>
	public static bool operator ==(FileStamp left, FileStamp right)
	{
		return left.SecondsSinceEpoch == right.SecondsSinceEpoch && left.FileIndex == right.FileIndex;
	}

	public static bool operator !=(FileStamp left, FileStamp right)
	{
		return left.SecondsSinceEpoch != right.SecondsSinceEpoch || left.FileIndex != right.FileIndex;
	}
}

public struct FileMetadata
{
	public FileAttributes Attributes;
	public string Name;
	public long FileIndex;
	public long LastWriteTime;
	public bool HasAttribute(FileAttributes attribute)
	{
		return (Attributes & attribute) != 0;
	}

	public bool IsDirectory
	{
		get { return HasAttribute(FileAttributes.Directory); }
	}

	public bool IsDotEntry { get { return Name == "." || Name == ".."; } }

	public int LastWriteUnixSeconds { get { return (int)((LastWriteTime - EpochTime.UnixStartTimeStamp) / 10000000); } }
}

public struct DirectoryEntry
{
	public readonly ExtendedPath Parent;
	public readonly FileMetadata Info;

	public DirectoryEntry(ExtendedPath parent, FileMetadata info)
	{
		Parent = parent;
		Info = info;
	}

	public ExtendedPath FullPath { get{ return Parent.Combine(Info.Name); } }

	public override string ToString()
	{
		return FullPath.ToString();
	}
}
