/*
 * Represents file paths as a root plus a relative part. BasePath stores the root string and a flag
 * that selects how paths are joined: PathHelper for the posix style, System.IO.Path otherwise.
 * RootedPath converts absolute input into a path relative to its root when it is constructed, and
 * forces the separator style that matches the root. The full path is only resolved when it is
 * requested. Equality and hashing for both types compare the stored strings exactly, with no
 * resolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class BasePath
{
	public readonly string path;
	public readonly bool isPosix;

	/// <summary>
	/// BuildState.Built asks for the style to be detected from the text, and isPosix is set only
	/// when the state ends up as None. For example, "C:\work" contains a colon and gives Building,
	/// so it is not posix, while "/home/u" gives None and is posix.
	/// </summary>
	public BasePath(string path, BuildState state)
	{
		this.path = path;
		if (state == BuildState.Built)
			state = DetectState(path);
		isPosix = state == BuildState.None;
	}

	static BuildState DetectState(string path)
	{
		if (path == null)
			return BuildState.None;
		if (path.Contains(':') || path.Contains('\\'))
			return BuildState.Building;
		return BuildState.None;
	}

	/// <summary>
	/// A null or empty relative path returns the root string unchanged. Otherwise the two parts are
	/// joined and then normalized in the root's style.
	/// </summary>
	public string ResolvePath(string relativePath)
	{
		if (string.IsNullOrEmpty(relativePath))
			return path;
		if (isPosix)
			return PathHelper.Normalize(PathHelper.Combine(path, relativePath));
		return Path.GetFullPath(Path.Combine(path, relativePath));
	}

	public RootedPath CreateRelative(string relativePath)
	{
		return new RootedPath(this, relativePath);
	}

	public override string ToString()
	{
		return path;
	}

	/// <summary>
	/// Gives otherPath relative to this root, using the helper that matches the root's style.
	/// </summary>
	public string NormalizeWith(string otherPath)
	{
		if (isPosix)
			return PathHelper.GetRelativePath(path, otherPath, true);
		return NameSanitizer.GetPathDifferenceFromDirPath(path, otherPath, false);
	}

	/// <summary>
	/// The path comparison is ordinal and case-sensitive, so "C:\A" and "c:\a" are different roots.
	/// </summary>
	public override bool Equals(object obj)
	{
		var other = obj as BasePath;
		return other != null && path == other.path && isPosix == other.isPosix;
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode = -1262627782;
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(path);
			hashCode = hashCode * -1521134295 + isPosix.GetHashCode();
			return hashCode;
		}
	}

	/// <summary>
	/// Returns null instead of a root when the path is null or empty.
	/// </summary>
	public static BasePath TryCreate(string path, BuildState state)
	{
		if (string.IsNullOrEmpty(path))
			return null;
		return new BasePath(path, state);
	}
}

public class RootedPath
{
	public readonly BasePath root;
	public readonly string RelativePath;
	/// <summary>
	/// Filled by the first GetSegments call. RelativePath is readonly, so the cached split stays
	/// valid.
	/// </summary>
	string[] _Segments;

	/// <summary>
	/// Compares the resolved full path, with forward slashes, against the base path after its
	/// backslashes are turned into forward slashes.
	/// </summary>
	public bool IsUnder(BasePath basePath)
	{
		if (basePath == null)
			return false;
		string normalizedBase = basePath.path.Replace('\\', '/');
		// The check adds "/" when the base lacks one, so that "/a/bc" does not count as under "/a/b".
		if (NormalizedPath == normalizedBase || NormalizedPath.StartsWith(normalizedBase.EndsWith("/") ? normalizedBase : normalizedBase + "/"))
			return true;
		return false;
	}

	public string SlashedPath => RelativePath?.Replace('\\', '/');

	public string NormalizedPath => FullPath?.Replace('\\', '/');

	public string FullPath => root.ResolvePath(RelativePath);

	public string FileName => PathHelper.GetFileName(RelativePath);

	/// <summary>
	/// A leading "./" is stripped and null becomes "". An absolute input is made relative to the
	/// root. Separators are then set to '/' for posix roots or '\' for other roots, so equal
	/// locations compare equal as strings.
	/// </summary>
	public RootedPath(BasePath root, string relativePath)
	{
		this.root = root ?? throw new ArgumentException("Root path cannot be null");
		if (relativePath?.StartsWith("./") == true)
			relativePath = relativePath.Substring(2);

		RelativePath = relativePath ?? "";
		if (RelativePath != "")
		{
			if (this.root.isPosix)
			{
				if (!PathHelper.IsRelative(relativePath))
					RelativePath = PathHelper.GetRelativePath(this.root.path, relativePath, true);
				RelativePath = RelativePath.Replace('\\', '/');
				return;
			}

			if (NameSanitizer.IsAbsolute(relativePath))
				RelativePath = NameSanitizer.GetPathDifferenceFromDirPath(this.root.path, relativePath, false);
			RelativePath = RelativePath.Replace('/', '\\');
		}
	}

	/// <summary>
	/// The fast path accepts a prefix only when a separator comes right after it. For example, full
	/// path "/a/b/c.txt" under new root "/a/b" has '/' at index 4 and gives "c.txt", while "/a/bc"
	/// fails that test and falls through to the style-specific relative computation.
	/// </summary>
	public RootedPath RelativeTo(BasePath newRoot)
	{
		if (newRoot == null || newRoot.Equals(root))
			return this;

		string fullPath = FullPath;
		if (fullPath.StartsWith(newRoot.path) && fullPath.Length > newRoot.path.Length)
		{
			char separator = fullPath[newRoot.path.Length];
			if (separator == '\\' || separator == '/')
				return newRoot.CreateRelative(fullPath.Substring(newRoot.path.Length + 1));
		}

		if (newRoot.isPosix)
			return newRoot.CreateRelative(PathHelper.GetRelativePath(newRoot.path, fullPath, true));
		return newRoot.CreateRelative(NameSanitizer.GetPathDifferenceFromDirPath(newRoot.path, fullPath, false));
	}

	public override string ToString()
	{
		return FullPath;
	}

	public override bool Equals(object obj)
	{
		var other = obj as RootedPath;
		return other != null && EqualityComparer<BasePath>.Default.Equals(root, other.root) && RelativePath == other.RelativePath;
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode = -1082885109;
			hashCode = hashCode * -1521134295 + EqualityComparer<BasePath>.Default.GetHashCode(root);
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(RelativePath);
			return hashCode;
		}
	}

	/// <summary>
	/// Replaces everything after the last separator of either kind. For example, "dir/old.txt"
	/// becomes "dir/new.txt", and a path with no separator is replaced entirely.
	/// </summary>
	public RootedPath WithFileName(string fileName)
	{
		int index = RelativePath.LastIndexOfAny(new[] { '\\', '/' });
		if (index == -1)
			return new RootedPath(root, fileName);
		return new RootedPath(root, RelativePath.Substring(0, index + 1) + fileName);
	}

	public RootedPath FromRoot(string relativePath)
	{
		return root.CreateRelative(relativePath);
	}

	/// <summary>
	/// Both sides are normalized first, so different spellings of the same location compare equal.
	/// </summary>
	public bool PathEquals(string otherPath)
	{
		if (root.isPosix)
			return PathHelper.Normalize(FullPath) == PathHelper.Normalize(otherPath);
		return Path.GetFullPath(FullPath) == Path.GetFullPath(otherPath);
	}

	/// <summary>
	/// An empty or "." relative path means the root itself, so subPath is used directly.
	/// </summary>
	public RootedPath Combine(string subPath)
	{
		if (string.IsNullOrEmpty(RelativePath) || RelativePath == ".")
			return new RootedPath(root, subPath);

		string combined;
		if (root.isPosix)
			combined = PathHelper.Normalize(PathHelper.Combine(RelativePath, subPath));
		else
			combined = Path.Combine(RelativePath, subPath);
		return new RootedPath(root, combined);
	}

	public string[] GetSegments()
	{
		if (_Segments == null)
			_Segments = (RelativePath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
		return _Segments;
	}

	/// <summary>
	/// The extension starts at the first dot, so "a.tar.gz" matches ".tar.gz" but not ".gz". The
	/// argument must include its dot. A name with no dot matches only ".", null or "".
	/// </summary>
	public bool HasExtension(string extension, bool ignoreCase = true)
	{
		string fileName = FileName;
		int index = fileName.IndexOf('.');
		if (index == -1)
			return extension == "." || string.IsNullOrEmpty(extension);

		string actualExtension = fileName.Substring(index);
		if (ignoreCase)
			return StringComparer.InvariantCultureIgnoreCase.Compare(actualExtension, extension) == 0;
		return StringComparer.InvariantCulture.Compare(actualExtension, extension) == 0;
	}

	/// <summary>
	/// Passes the style explicitly as None or Building, so it is carried over and not detected
	/// again from the resolved path.
	/// </summary>
	public BasePath ToBasePath()
	{
		return new BasePath(FullPath, root.isPosix ? BuildState.None : BuildState.Building);
	}
}
