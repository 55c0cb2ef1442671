using System;
using System.Collections.Generic;
using System.IO;

public static partial class EpochTime
{
	/// <summary>
	/// The local file system that the sync, the process runner and the link helpers work on.
	/// </summary>
	public static readonly ExtendedFileSystem FileSystem = new ExtendedFileSystem();
}

/// <summary>
/// Local files and folders by their ExtendedPath (long-path form on Windows): listings as
/// FileMetadata (FileIndex holding the size, LastWriteTime a UTC file time), file handles for
/// reading and writing, links and deletion.
/// </summary>
public class ExtendedFileSystem
{
	/// <summary>
	/// The path as this machine's file API takes it: the long-path form on Windows; elsewhere
	/// (under Mono) without the prefix and with '/' between its parts.
	/// </summary>
	static string Native(ExtendedPath path)
	{
		if (Path.DirectorySeparatorChar == '\\')
			return path.Value;
		return ExtendedPath.RemovePrefix(path.Value).Replace('\\', '/');
	}

	/// <summary>
	/// The entries directly in the folder. With ignoreErrors, a folder that can't be listed gives
	/// no entries instead of an exception.
	/// </summary>
	public IEnumerable<FileMetadata> EnumerateEntries(ExtendedPath folder, bool ignoreErrors)
	{
		FileSystemInfo[] items;
		try
		{
			items = new DirectoryInfo(Native(folder)).GetFileSystemInfos();
		}
		catch
		{
			if (ignoreErrors)
				return new FileMetadata[0];
			throw;
		}
		var result = new List<FileMetadata>();
		foreach (FileSystemInfo item in items)
		{
			result.Add(new FileMetadata
			{
				Name = item.Name,
				Attributes = item.Attributes,
				FileIndex = (item as FileInfo)?.Length ?? 0,
				LastWriteTime = item.LastWriteTimeUtc.ToFileTimeUtc()
			});
		}
		return result;
	}

	public IEnumerable<FileMetadata> EnumerateFiles(ExtendedPath folder, bool ignoreErrors)
	{
		return EnumerateEntries(folder, ignoreErrors);
	}

	public void CreateDirectory(ExtendedPath path)
	{
		Directory.CreateDirectory(Native(path));
	}

	/// <summary>
	/// ToggleMode.On opens an existing file for reading; Off creates or truncates it for writing.
	/// </summary>
	public FileInfoHandle OpenFile(ExtendedPath path, ToggleMode mode)
	{
		if (mode == ToggleMode.On)
			return new FileInfoHandle(Native(path), new FileStream(Native(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
		return new FileInfoHandle(Native(path), new FileStream(Native(path), FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
	}

	public void CreateFileSymlink(ExtendedPath path, string target, CacheFlags flags, Action<LabeledItem> onFailure)
	{
		ReparsePoints.CreateSymbolicLink(ExtendedPath.RemovePrefix(path.Value), target, false);
	}

	public void CreateDirectorySymlink(ExtendedPath path, string target, CacheFlags flags, Action<LabeledItem> onFailure)
	{
		ReparsePoints.CreateSymbolicLink(ExtendedPath.RemovePrefix(path.Value), target, true);
	}

	/// <summary>
	/// With force, a read-only file is made writable first. A folder is deleted with its contents
	/// only when recursive is set.
	/// </summary>
	public void DeleteFile(ExtendedPath path, bool force, bool recursive)
	{
		if (Directory.Exists(Native(path)) && (File.GetAttributes(Native(path)) & FileAttributes.ReparsePoint) == 0)
		{
			Directory.Delete(Native(path), recursive);
			return;
		}
		if (force && File.Exists(Native(path)))
			File.SetAttributes(Native(path), File.GetAttributes(Native(path)) & ~FileAttributes.ReadOnly);
		if (Directory.Exists(Native(path)))
			Directory.Delete(Native(path), false);
		else
			File.Delete(Native(path));
	}

	public void Delete(ExtendedPath path, bool force, bool recursive)
	{
		DeleteFile(path, force, recursive);
	}

	/// <summary>
	/// Deletes the folder with everything in it. What can't be deleted is handed to onFailure and
	/// the rest goes on: a file as Weekday.Monday (it may still be moved away), a folder that stays
	/// as Weekday.Tuesday.
	/// </summary>
	public void DeleteTree(ExtendedPath folder, Action<LabeledItem> onFailure)
	{
		foreach (string file in Directory.GetFiles(Native(folder)))
		{
			try
			{
				File.SetAttributes(file, FileAttributes.Normal);
				File.Delete(file);
			}
			catch (Exception ex)
			{
				onFailure?.Invoke(new LabeledItem(Weekday.Monday, file, ex.HResult));
			}
		}
		foreach (string directory in Directory.GetDirectories(Native(folder)))
		{
			if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
			{
				try
				{
					Directory.Delete(directory, false);
				}
				catch (Exception ex)
				{
					onFailure?.Invoke(new LabeledItem(Weekday.Tuesday, directory, ex.HResult));
				}
			}
			else
				DeleteTree(ExtendedPath.Wrap(directory), onFailure);
		}
		try
		{
			Directory.Delete(Native(folder), false);
		}
		catch (Exception ex)
		{
			onFailure?.Invoke(new LabeledItem(Weekday.Tuesday, Native(folder), ex.HResult));
		}
	}

	public void MoveItem(ExtendedPath source, ExtendedPath destination)
	{
		if (Directory.Exists(Native(source)))
			Directory.Move(Native(source), Native(destination));
		else
			File.Move(Native(source), Native(destination));
	}

	public void RemoveDirectory(ExtendedPath path)
	{
		Directory.Delete(Native(path), false);
	}

	/// <summary>
	/// The full path with "." and ".." resolved, in the same form.
	/// </summary>
	public ExtendedPath Resolve(ExtendedPath path)
	{
		return ExtendedPath.FromPath(Path.GetFullPath(Native(path)));
	}
}

/// <summary>
/// An open local file: written through IByteSink, read through IReadableFile. GetPosition gives
/// the file's last write time (a UTC file time) and SetPosition sets it, once the file is closed.
/// </summary>
public class FileInfoHandle : IByteSink, IReadableFile
{
	readonly string _Path;
	readonly FileStream _Stream;
	long? _WriteTime;

	public FileInfoHandle(string path, FileStream stream)
	{
		_Path = path;
		_Stream = stream;
	}

	public int Write(byte[] buffer, int length)
	{
		_Stream.Write(buffer, 0, length);
		return length;
	}

	public void SetPosition(long position)
	{
		_WriteTime = position;
	}

	public long GetLength()
	{
		return _Stream.Length;
	}

	public long GetPosition()
	{
		return File.GetLastWriteTimeUtc(_Path).ToFileTimeUtc();
	}

	public int ReadInto(byte[] buffer, int count)
	{
		return _Stream.Read(buffer, 0, count);
	}

	public void Dispose()
	{
		_Stream.Dispose();
		if (_WriteTime.HasValue)
			File.SetLastWriteTimeUtc(_Path, DateTime.FromFileTimeUtc(_WriteTime.Value));
	}
}
