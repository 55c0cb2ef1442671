/*
 * Static file-system utilities for finding, copying, moving, deleting and trashing files and
 * directories, expanding path masks, and gathering folder and drive statistics. Most methods are
 * independent and call straight into System.IO. A few build on each other: CopyDirectoryContents
 * recurses through CopyFileOverwrite, which calls ValidatePathLengths when a copy fails, and
 * EnumeratePatternPaths expands each mask through EnumerateWildcardPaths and
 * EnumerateRecursiveMatches. Several delete and read helpers swallow errors and return quietly or
 * return a default value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

public static class FileSystemHelper
{
	public static string FindFile(string directory, string fileName, bool noSame)
	{
		return new DirectoryLookup(directory).FindByName(fileName, noSame);
	}

	public static void TrashItems(string folder, string trashFolder, bool ignoreTuesdayItems = false)
	{
		var failedItems = new List<LabeledItem>();
		EpochTime.FileSystem.DeleteTree(ExtendedPath.FromPath(folder), item =>
		{
			// Only items whose owner is Weekday.Monday can be trashed, and only when a trash
			// folder is given. A GUID prefix keeps names from colliding in that folder. If the
			// move throws, the item is recorded as failed.
			if (item.Owner == Weekday.Monday && trashFolder != null)
			{
				if (!Directory.Exists(trashFolder))
					Directory.CreateDirectory(trashFolder);
				try
				{
					EpochTime.FileSystem.MoveItem(ExtendedPath.Wrap(item.Label), ExtendedPath.FromPath(string.Format("{0}\\{1}-{2}", trashFolder, Guid.NewGuid(), PathHelper.GetFileName(item.Label))));
					return;
				}
				catch { }
			}
			failedItems.Add(item);
		});

		// When ignoreTuesdayItems is set, Tuesday-owned failures are not counted, so they never
		// cause the exception.
		int failedCount = failedItems.Count(item => !(item.Owner == Weekday.Tuesday && ignoreTuesdayItems));
		if (failedCount > 0)
			throw new Exception(string.Format("Failed to delete {0} items.", failedCount));
	}

	public static bool DirectoryHasEntries(string folder)
	{
		return Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length > 0;
	}

	public static void MoveDirectory(string who, string where)
	{
		string subfolderToSkip = null;
		// The target lies inside the source, for example who "C:\a" and where "C:\a\sub\x". The
		// first segment of the difference ("sub") must then be skipped while copying, and the
		// source must not be deleted.
		if (where.StartsWith(who.TrimEnd('\\') + "\\", StringComparison.InvariantCultureIgnoreCase))
		{
			Directory.CreateDirectory(where);
			subfolderToSkip = NameSanitizer.GetPathDifferenceFromDirPath(who, where, false).Split('\\').FirstOrDefault();
			if (subfolderToSkip == null || subfolderToSkip == "..")
				throw new Exception("Invalid path while trying to move " + who + " to " + where);
		}

		if (!Directory.Exists(where))
		{
			// The fast path is a single Directory.Move. If it throws, control falls through to the
			// move-by-file approach below.
			Directory.CreateDirectory(Path.GetDirectoryName(where));
			try
			{
				Directory.Move(who, where);
				return;
			}
			catch { }
		}

		Directory.CreateDirectory(where);
		foreach (var f in Directory.GetFiles(who))
		{
			// TrimEnd makes the suffix start with a backslash. For example, who "C:\a\" with f
			// "C:\a\x.txt" gives the suffix "\x.txt", so the destination is where + "\x.txt".
			// Files that already exist at the destination are overwritten.
			string dest = where + f.Substring(who.TrimEnd('\\').Length);
			if (File.Exists(dest)) File.Delete(dest);
			File.Move(f, dest);
		}
		foreach (var d in Directory.GetDirectories(who))
		{
			if (subfolderToSkip == null || StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(d), subfolderToSkip) != 0)
			{
				var dest = where + d.Substring(who.TrimEnd('\\').Length);
				MoveDirectory(d, dest);
			}
		}
		// The source can be removed only when the target is outside it. Otherwise the skipped
		// subfolder still lives inside the source.
		if (subfolderToSkip == null)
			Directory.Delete(who);
	}

	public static DateTime GetLastWriteTimeSafe(string path)
	{
		// Returns default(DateTime) for an empty path, a missing file, or any error.
		if (string.IsNullOrEmpty(path)) return default(DateTime);
		try { return File.Exists(path) ? File.GetLastWriteTime(path) : default(DateTime); }
		catch { return default(DateTime); }
	}

	public static void DeleteFileInFolder(string dirPath, string fileName)
	{
		try
		{
			var path = Path.Combine(dirPath, fileName);
			if (File.Exists(path))
				File.Delete(path);
		}
		catch { }
	}

	public static void DeleteFile(string path)
	{
		try
		{
			if (path != null)
				if (File.Exists(path))
					File.Delete(path);
		}
		catch { }
	}

	public static void CopyFileOverwrite(string src, string dest)
	{
		// The read-only flag is cleared first because File.Copy with overwrite fails on a
		// read-only target.
		if (File.Exists(dest) && (File.GetAttributes(dest) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
			File.SetAttributes(dest, File.GetAttributes(dest) & ~FileAttributes.ReadOnly);
		try
		{
			File.Copy(src, dest, true);
		}
		catch (Exception ex)
		{
			// Replaces the copy error with a PathTooLongException when a path is too long.
			// Otherwise the original exception is rethrown.
			ValidatePathLengths(ex, src, dest);
			throw;
		}
	}

	public static void ValidatePathLengths(Exception ex, params string[] longerThanDotNetMax)
	{
		// The check runs only on the primary platform. It throws for the first path of 260 or more
		// characters and wraps the original exception.
		if (!PlatformInfo.IsPrimaryPlatform)
			return;
		foreach (var p in longerThanDotNetMax)
			if (p.Length >= 260)
				throw new PathTooLongException("Path too long: " + p, ex);
	}

	public static void CopyDirectoryContents(string src, string dst, PathFilter pathFilter = null)
	{
		src = src.TrimEnd('/', '\\');
		dst = dst.TrimEnd('/', '\\');
		var files = Directory.GetFiles(src);
		var dirs = Directory.GetDirectories(src);
		foreach (var f in files)
			if (pathFilter == null || pathFilter(f, false))
			{
				// Trailing separators were trimmed, so skipping Length + 1 removes the separator.
				// For example, "C:\src\" becomes "C:\src", and "C:\src\a.txt" yields "a.txt".
				var name = f.Substring(src.Length + 1);
				CopyFileOverwrite(f, Path.Combine(dst, name));
			}
		foreach (var d in dirs)
			if (pathFilter == null || pathFilter(d, true))
			{
				var name = d.Substring(src.Length + 1);
				var dest = Path.Combine(dst, name);
				if (!Directory.Exists(dest))
					Directory.CreateDirectory(dest);
				CopyDirectoryContents(d, dest, pathFilter);
			}
	}

	public static void WriteTextIfChanged(string filepath, string text)
	{
		try
		{
			// Read errors are ignored so that the write still happens. Write errors propagate.
			if (File.Exists(filepath) && File.ReadAllText(filepath) == text)
				return;
		}
		catch { }
		File.WriteAllText(filepath, text);
	}

	public static void WriteBytesIfChanged(string filepath, byte[] text)
	{
		try
		{
			if (File.Exists(filepath) && EnumerableExtensions.BytesEqual(File.ReadAllBytes(filepath), text))
				return;
		}
		catch { }
		File.WriteAllBytes(filepath, text);
	}

	public static IEnumerable<string> ExpandSemicolonPaths(IEnumerable<string> filter)
	{
		foreach (var f in filter)
		{
			if (f.Contains(';'))
			{
				foreach (var ff in f.Split(';'))
					yield return ff;
			}
			else
			{
				yield return f;
			}
		}
	}

	public static IEnumerable<string> ExpandWildcardPaths(IEnumerable<string> masks)
	{
		foreach (var mask in masks)
		{

			// Only the last segment may contain wildcards. Masks without wildcards are made
			// absolute, and their existence is not checked.
			if (mask.IndexOfAny(new[] { '?', '*' }) != -1)
			{

				int idx = mask.LastIndexOfAny(new[] { '\\', '/' });
				string path, fn;
				if (idx == -1)
				{
					path = ".";
					fn = mask;
				}
				else
				{
					path = mask.Substring(0, idx);
					fn = mask.Substring(idx + 1);
				}
				foreach (var f in Directory.GetFiles(path, fn))
				{
					yield return f;
				}
			}
			else
			{
				yield return Path.GetFullPath(mask);
			}
		}
	}

	public static IEnumerable<string> EnumerateRecursiveMatches(string relPath, string dirMask)
	{
		// Matches the mask one segment at a time. Each directory segment filters subdirectories,
		// and the final segment returns both files and directories.
		var idx = dirMask.IndexOfAny(new char[] { '/', '\\' });
		if (idx == -1)
		{
			foreach (var f in Directory.GetFileSystemEntries(relPath, dirMask))
				yield return f;
			yield break;
		}
		var p = dirMask.Substring(0, idx);
		var rem = dirMask.Substring(idx + 1);
		foreach (var sd in Directory.GetDirectories(relPath, p))
		{
			foreach (var x in EnumerateRecursiveMatches(sd, rem))
				yield return x;
		}
	}

	public static IEnumerable<string> EnumerateWildcardPaths(string mask)
	{
		int wildcardIdx = mask.IndexOfAny(new[] { '?', '*' });
		if (wildcardIdx == -1)
		{
			yield return Path.GetFullPath(mask);
			yield break;
		}

		int idx = mask.LastIndexOfAny(new[] { '\\', '/' }, wildcardIdx);
		string path, fn;
		if (idx == -1)
		{
			path = ".";
			fn = mask;
		}
		else
		{
			path = mask.Substring(0, idx);
			fn = mask.Substring(idx + 1);
		}
		foreach (var f in EnumerateRecursiveMatches(path, fn))
			yield return f;
	}

	public static IEnumerable<string> EnumeratePatternPaths(IEnumerable<string> masks)
	{
		foreach (var mask in masks)
		{
			foreach (var f in EnumerateWildcardPaths(mask))
				yield return f;
		}
	}

	/// <summary>
	/// Opens the file for reading. It throws if the file is missing or cannot be opened.
	/// </summary>
	public static long GetFileSize(string path) { using (var fstr = new FileStream(path, FileMode.Open, FileAccess.Read)) return fstr.Length; }

	public static void DeleteFileWithRetry(string path, int milliseconds)
	{
		var start = DateTime.Now;

		// Retries every 200 ms while the elapsed time is under the limit. After that, the
		// exception escapes; with a limit of 0, the first failure throws.
		while (true) try
			{
				if (!File.Exists(path))
					return;

				File.Delete(path);
				return;
			}
			catch when ((DateTime.Now - start).TotalMilliseconds < milliseconds)
			{
				Thread.Sleep(200);
			}
	}

	public static FolderStats GetFolderStats(string fullName, ICancellationFlag cancelable = null)
	{
		var info = new FolderStats();
		GetFolderStats(ref info, fullName, cancelable);
		return info;
	}

	/// <summary>
	/// Adds to the caller's struct by reference. The root directory counts itself, so an empty
	/// folder reports directoryCount 1. Cancellation is checked at each directory and before each
	/// file.
	/// </summary>
	static void GetFolderStats(ref FolderStats info, string path, ICancellationFlag cancelable)
	{
		info.directoryCount++;
		if (cancelable != null && cancelable.IsCancelled)
			throw new OperationCanceledException();

		foreach (var d in Directory.GetDirectories(path))
			GetFolderStats(ref info, d, cancelable);
		foreach (var d in Directory.GetFiles(path))
		{
			if (cancelable != null && cancelable.IsCancelled)
				throw new OperationCanceledException();
			info.fileCount++;
			info.totalBytes += new FileInfo(d).Length;
		}

	}

	/// <summary>
	/// When noThrow is set, any failure, such as an invalid root, returns null instead of throwing.
	/// </summary>
	public static string GetDriveSpaceDescription(string path, bool noThrow)
	{
		try
		{
			var drive = Path.GetPathRoot(path);
			var di = new DriveInfo(drive);
			var total = di.TotalSize;
			var free = di.AvailableFreeSpace;
			var freePercent = ((double)free / total) * 100.0;
			return $"{drive} has {StringHelpers.FormatBinarySize(free, true)} out of {StringHelpers.FormatBinarySize(total, true)} free ({freePercent:f0}%)";
		}
		catch when (noThrow)
		{
			return null;
		}
	}

	public static string GetAppRelativeFullPath(string relativeExe)
	{
		return NameSanitizer.ForwardSlashes(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), relativeExe));
	}

	public static Dictionary<string, List<string>> FindExecutablesInPath(string[] otherPaths)
	{
		// Duplicate directory strings are removed, and unreadable directories contribute nothing.
		// The result maps each .exe file name to every full path that has it, with PATH entries
		// before otherPaths.
		return (Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator) ?? new string[0])
			.Concat(otherPaths ?? new string[0])
			.Distinct()
			.Where(Directory.Exists)
			.SelectMany(path => { try { return Directory.GetFiles(path); } catch { return new string[0]; } })
			.Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			.GroupBy(Path.GetFileName)
			.ToDictionary(g => g.Key, g => g.ToList());
	}

	public class DirectoryLookup
	{
		readonly Dictionary<string, string> fn2Full;
		readonly string fullBase;
		/// <summary>
		/// Indexes only the top-level files of the directory, keyed by file name without regard to
		/// case.
		/// </summary>
		public DirectoryLookup(string fullPath)
		{
			fullBase = fullPath;
			fn2Full = Directory.GetFiles(fullPath)
				.ToDictionary(f => Path.GetFileName(f), f => f, StringComparer.OrdinalIgnoreCase);
		}
		
		public string FindByName(string fileName, bool noSame)
		{
			string full;
			if (!fn2Full.TryGetValue(fileName, out full))
				return null;
			
			// The match is case-insensitive, but this check is exact. With noSame, looking up
			// "foo.txt" for "Foo.txt" returns the path, while looking up "Foo.txt" returns null.
			if(noSame && Path.GetFileName(full) == fileName)
				return null;
			
			return full;
		}
	}

	public struct FolderStats
	{
		public long fileCount;
		public long directoryCount;
		public long totalBytes;
	}

	/// <summary>
	/// Receives the full path and whether it is a directory. Returning false excludes the entry,
	/// and for a directory it also excludes everything beneath it.
	/// </summary>
	public delegate bool PathFilter(string path, bool isDirectory);
}
