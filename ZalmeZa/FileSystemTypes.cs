/*
 * Value types for listing files and comparing file versions: FileEntry describes one listed item,
 * and FileStamp pairs a size with a modification time.
 */
using System;

public static class FileSystemTypes
{
    public struct FileEntry
    {
        public FileEntryKind Kind;
        public string Name;
        public string Path;
        public long Size;
        public int? ParentIndex;
        public long Inode;
        public int Depth;

        /// <summary>
        /// The cast keeps the low 32 bits of Inode.
        /// </summary>
        public int InodeLow => (int)Inode;

        public override string ToString() => Name;
    }

    public class FileStamp
    {
        public readonly long Size;
        public readonly DateTime Modified;

        public FileStamp(long size, DateTime modified)
        {
            Size = size;
            Modified = modified;
        }

        public bool SameStampAs(FileStamp other)
        {
            if (other == null)
                return false;
            if (Size != other.Size)
                return false;

            // Times are compared in whole seconds since EpochTime.Epoch, truncated toward zero, so
            // 10.2 s and 10.9 s after it count as equal; a null other or a different Size returns
            // false first.
            int mySeconds = (int)(Modified - EpochTime.Epoch).TotalSeconds;
            int otherSeconds = (int)(other.Modified - EpochTime.Epoch).TotalSeconds;
            return mySeconds == otherSeconds;
        }
    }

    public enum FileEntryKind
    {
        Regular = 0,
        Directory = 1,
        Link = 2,
        Other = 3,
    }

    [Flags]
    public enum FileFlags
    {
        None = 0,
        Hidden = 1,
    }
}
