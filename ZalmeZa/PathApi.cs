/*
 * Path handling on plain strings for both slash styles; the file system is used only by the
 * optional canonicalization in GetRelativePath2. GetPathKind sorts a path into PathKind flags for
 * slash style, rooting, UNC, drive letter and URL. Combine, GetSeparator, GetRelativePath2 and the
 * comparison helpers use those flags to pick a separator and decide whether case matters.
 * SplitSegments keeps each segment's leading separators, so NormalizeDotSegments and
 * GetRelativePath2 can rejoin segments by plain concatenation. The comparer is created on first
 * use and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public static class PathApi
{
	[Flags]
	public enum PathKind
	{
		None = 0,
		ForwardSlash = 1,
		BackSlash = 2,
		Rooted = 4,
		Empty = 8,
		UncPath = 0x10,
		DriveLetter = 0x20,
		RootRelative = 0x40,
		Url = 0x80
	}

	[Flags]
	public enum PathMode
	{
		None = 0,
		ReturnTargetIfUnrelated = 1,
		ResolveFullPaths = 2
	}

	private static StringComparer pathComparer;

	public static StringComparer PathComparer
	{
		get
		{
			return pathComparer ?? (pathComparer = CreatePathComparer());
		}
	}

	public static string UserProfileDirectory
	{
		get
		{
			return Environment.ExpandEnvironmentVariables("%USERPROFILE%");
		}
	}

	/// <summary>
	/// Folds the parts left to right with the platform separator; null or empty parts are skipped,
	/// and a rooted part discards everything before it, e.g. ("a", "/b", "c") gives "/b" joined to
	/// "c".
	/// </summary>
	public static string Combine(params string[] paths)
	{
		string text = null;
		foreach (string path in paths)
		{
			text = Combine(text, path, PathSemanticsFlags.PreferPlatformSlash);
		}
		return text;
	}

	/// <summary>
	/// Separators are trimmed on both sides of the join so exactly one separator sits between the
	/// parts; the separator kind is chosen from both inputs' kinds.
	/// </summary>
	public static string Combine(string left, string right, PathSemanticsFlags flags = PathSemanticsFlags.Default)
	{
		if (string.IsNullOrEmpty(left))
		{
			return right;
		}
		if (string.IsNullOrEmpty(right))
		{
			return left;
		}
		PathKind leftKind = GetPathKind(left);
		PathKind rightKind = GetPathKind(right);
		// A rooted right side, including drive-letter, UNC and leading-slash forms, replaces the
		// left side entirely.
		if (rightKind.HasAnyFlag(PathKind.Rooted))
		{
			return right;
		}
		char value = GetSeparator(leftKind | rightKind, flags);
		return string.Concat(string.Concat(left.TrimEnd('\\', '/'), value), right.TrimStart('\\', '/'));
	}

	public static string Combine(string[] paths, PathSemanticsFlags flags = PathSemanticsFlags.Default)
	{
		if (paths.IsNullOrEmpty())
		{
			return null;
		}
		string text = paths[0];
		for (int i = 1; i < paths.Length; i++)
		{
			text = Combine(text, paths[i], flags);
		}
		return text;
	}

	/// <summary>
	/// Precedence: when detection is requested, a backslash in the inputs wins over a forward
	/// slash; then the platform separator, then a backslash preference, and otherwise '/'.
	/// </summary>
	public static char GetSeparator(PathKind kind, PathSemanticsFlags flags = PathSemanticsFlags.Default)
	{
		if (flags.HasAnyFlag(PathSemanticsFlags.DetectSlashTypeFromInputs))
		{
			if (kind.HasAnyFlag(PathKind.BackSlash))
			{
				return '\\';
			}
			if (kind.HasAnyFlag(PathKind.ForwardSlash))
			{
				return '/';
			}
		}
		if (flags.HasAnyFlag(PathSemanticsFlags.PreferPlatformSlash))
		{
			return System.IO.Path.DirectorySeparatorChar;
		}
		if (flags.HasAnyFlag(PathSemanticsFlags.PreferBackwardSlashes))
		{
			return '\\';
		}
		return '/';
	}

	public static string CombineNormalized(string left, string right)
	{
		return NormalizeDotSegments(Combine(left, right));
	}

	/// <summary>
	/// Non-rooted targets come back unchanged. Otherwise segments are compared with slashes
	/// unified, and case is handled by the target's kind. E.g. base "C:/a/b" and path "C:/a/c/d"
	/// share "C:" and "/a", so one ".." is added for "/b", then "/c/d", giving "../c/d". With no
	/// shared first segment, the mode picks between returning the target and null.
	/// </summary>
	public static string GetRelativePath2(string baseDir, string path, PathMode mode = PathMode.ReturnTargetIfUnrelated, PathSemanticsFlags flags = PathSemanticsFlags.Default)
	{
		// Trailing separators are trimmed so they do not add empty final segments; a null path
		// fails at path.Length and is reported through the catch below.
		baseDir = baseDir?.TrimEnd('\\', '/');
		path = path?.TrimEnd('\\', '/');
		try
		{
			if (path.Length == 2 && path.EndsWith(":"))
			{
				path += "\\";
			}
			PathKind kind = GetPathKind(path);
			if (!kind.HasAnyFlag(PathKind.Rooted))
			{
				return path;
			}
			if ((mode & PathMode.ResolveFullPaths) != 0)
			{
				baseDir = NameSanitizer.CanonicalizePath(baseDir);
				path = NameSanitizer.CanonicalizePath(path);
			}
			baseDir = NormalizeDotSegments(baseDir);
			path = NormalizeDotSegments(path);
			List<string> baseSegments = SplitSegments(baseDir);
			List<string> pathSegments = SplitSegments(path);
			bool ignoreCase = IsCaseInsensitive(kind, flags);
			int common = 0;
			while (common < Math.Min(baseSegments.Count, pathSegments.Count) && string.Compare(baseSegments[common].Replace('\\', '/'), pathSegments[common].Replace('\\', '/'), ignoreCase) == 0)
			{
				common++;
			}
			if (common == 0)
			{
				if ((mode & PathMode.ReturnTargetIfUnrelated) != 0)
				{
					return path;
				}
				return null;
			}
			string text = "";
			char value = GetSeparator(kind, flags);
			for (int i = common; i < baseSegments.Count; i++)
			{
				text = text + value + "..";
			}
			for (int i = common; i < pathSegments.Count; i++)
			{
				// Segments keep their own leading separators, so the result keeps whatever slash
				// style the target used.
				text += pathSegments[i];
			}
			text = text.TrimStart('/', '\\');
			// Equal paths leave nothing after the common part and yield ".".
			if (text == "")
			{
				text = ".";
			}
			return text;
		}
		catch (Exception ex)
		{
			// The original failure stays as the inner exception, with both arguments in the
			// message.
			throw new Exception("GetRelativePath('" + baseDir + "', '" + path + "') failed - " + ex.Message, ex);
		}
	}

	private static StringComparer CreatePathComparer()
	{
		return StringComparer.OrdinalIgnoreCase;
	}

	/// <summary>
	/// Windows-style kinds always ignore case; other paths ignore case unless
	/// CaseSensitiveUnixPaths is set.
	/// </summary>
	private static bool IsCaseInsensitive(PathKind kind, PathSemanticsFlags flags)
	{
		if (IsWindowsStyleKind(kind))
		{
			return true;
		}
		if (flags.HasAnyFlag(PathSemanticsFlags.CaseSensitiveUnixPaths))
		{
			return false;
		}
		return true;
	}

	public static bool IsAbsolutePath(string path)
	{
		PathKind kind = GetPathKind(path);
		return kind.HasAnyFlag(PathKind.Rooted);
	}

	public static PathKind GetPathKind(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return PathKind.Empty;
		}
		PathKind kind = PathKind.None;
		if (path.IndexOf('/') >= 0)
		{
			kind |= PathKind.ForwardSlash;
			if (path.IndexOf("://") >= 0)
			{
				kind |= PathKind.Url;
			}
		}
		if (path.IndexOf('\\') >= 0)
		{
			kind |= PathKind.BackSlash;
		}
		if (path[0] == '/' || path[0] == '\\')
		{
			if (path.Length >= 2 && path[1] == path[0])
			{
				kind |= PathKind.Rooted | PathKind.UncPath;
			}
			else
			{
				kind |= PathKind.Rooted | PathKind.RootRelative;
			}
		}
		if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
		{
			if (path.Length == 2)
			{
				kind |= PathKind.Rooted | PathKind.DriveLetter;
			}
			else if (path[2] == '/' || path[2] == '\\')
			{
				kind |= PathKind.Rooted | PathKind.DriveLetter;
			}
		}
		return kind;
	}

	public static bool IsWindowsStyle(string path)
	{
		return IsWindowsStyleKind(GetPathKind(path));
	}

	public static bool IsWindowsStyleKind(PathKind kind)
	{
		return kind.HasAnyFlag(PathKind.BackSlash | PathKind.UncPath | PathKind.DriveLetter);
	}

	/// <summary>
	/// Each segment carries its leading separators, so joining the list restores the input; e.g.
	/// "/a//b" gives "/a" and "//b".
	/// </summary>
	public static List<string> SplitSegments(string path)
	{
		int i = 0;
		List<string> list = new List<string>();
		char[] anyOf = new char[2] { '\\', '/' };
		while (i < path.Length)
		{
			int start;
			for (start = i; start < path.Length && (path[start] == '/' || path[start] == '\\'); start++)
			{
			}
			int end = path.IndexOfAny(anyOf, start);
			if (end == -1)
			{
				end = path.Length;
			}
			list.Add(path.Substring(i, end - i));
			i = end;
		}
		return list;
	}

	/// <summary>
	/// Drops "." segments and removes each ".." together with the segment before it, unless that
	/// one is also ".."; e.g. "a/b/../c" loses "/b" and "/..", leaving "a/c". A leading ".." is
	/// kept.
	/// </summary>
	public static string NormalizeDotSegments(string path)
	{
		if (string.IsNullOrEmpty(path) || path.IndexOf('.') == -1)
		{
			return path;
		}
		List<string> list = SplitSegments(path);
		for (int i = 0; i < list.Count; i++)
		{
			string text = list[i].TrimStart('\\', '/');
			if (text == ".")
			{
				list.RemoveAt(i--);
			}
			else if (text == ".." && i > 0 && list[i - 1].TrimStart('\\', '/') != "..")
			{
				list.RemoveRange(i - 1, 2);
				// Steps back two so the loop resumes at the segment that now follows the removed
				// pair.
				i -= 2;
			}
		}
		string result = string.Join("", list.ToArray());
		// Removing a first segment can leave a leading separator, e.g. "a/../b" joins to "/b", so
		// it is trimmed unless the input itself started with one.
		return (path[0] == '/' || path[0] == '\\') ? result : result.TrimStart('\\', '/');
	}

	private static bool HasAnyFlag(this PathKind value, PathKind flags)
	{
		return (value & flags) != PathKind.None;
	}

	private static bool HasAnyFlag(this PathSemanticsFlags value, PathSemanticsFlags flags)
	{
		return (value & flags) != PathSemanticsFlags.Default;
	}

	/// <summary>
	/// Both paths get '/' slashes and a trailing slash, so "/a/bc" is not inside "/a/b" and a
	/// directory counts as inside itself. The case decision comes from the converted path, which no
	/// longer shows backslashes; drive letters and UNC forms still count as Windows-style.
	/// </summary>
	public static bool IsSubPathOf(string path, string directory, PathSemanticsFlags flags = PathSemanticsFlags.Default)
	{
		if (directory == null || path == null)
		{
			return false;
		}
		path = path.Replace('\\', '/');
		directory = directory.Replace('\\', '/');
		if (!path.EndsWith("/"))
		{
			path += "/";
		}
		if (!directory.EndsWith("/"))
		{
			directory += "/";
		}
		return path.StartsWith(directory, IsCaseInsensitive(GetPathKind(path), flags) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
	}

	/// <summary>
	/// Cuts the shared prefix from StringHelpers.CommonPrefix at its last separator, e.g. "C:/a/bc"
	/// and "C:/a/bd" share "C:/a/b" and give "C:/a". Case handling follows the first path's kind,
	/// and a prefix without a separator gives null.
	/// </summary>
	public static string GetCommonDirectory(IEnumerable<string> paths, PathSemanticsFlags flags = PathSemanticsFlags.Default)
	{
		if (paths.FirstOrDefault() == null)
		{
			return null;
		}
		bool ignoreCase = IsCaseInsensitive(GetPathKind(paths.FirstOrDefault()), flags);
		string text = StringHelpers.CommonPrefix(paths, ignoreCase);
		if (!string.IsNullOrEmpty(text))
		{
			int index = text.LastIndexOfAny(new char[2] { '/', '\\' });
			if (index != -1)
			{
				return text.Substring(0, index);
			}
		}
		return null;
	}

	/// <summary>
	/// Trailing separators are trimmed first, so "a/b/" gives "b"; a path without separators is
	/// returned whole.
	/// </summary>
	public static string GetFileName(string path)
	{
		if (path == null)
		{
			return null;
		}
		path = TrimTrailingSeparators(path);
		int index = path.LastIndexOfAny(new char[2] { '/', '\\' });
		if (index < 0)
		{
			return path;
		}
		if (index == path.Length - 1)
		{
			return null;
		}
		return path.Substring(index + 1);
	}

	/// <summary>
	/// Returns the text from the last dot of the file name, dot included, e.g. "dir/x.tar.gz" gives
	/// ".gz"; a null path or a name without a dot gives "".
	/// </summary>
	public static string GetExtension2(string path)
	{
		string text = GetFileName(path);
		int index = text?.LastIndexOf('.') ?? (-1);
		if (index == -1)
		{
			return "";
		}
		string extension = text.Substring(index);
		if (extension.IndexOfAny(new char[2] { '\\', '/' }) != -1)
		{
			return "";
		}
		return extension;
	}

	/// <summary>
	/// Cuts at the last dot, so "x.tar.gz" gives "x.tar"; a name starting with a dot, such as
	/// ".bashrc", becomes "".
	/// </summary>
	public static string GetFileNameWithoutExtension(string path)
	{
		string text = GetFileName(path);
		if (text != null)
		{
			int index = text.LastIndexOf('.');
			if (index != -1)
			{
				text = text.Substring(0, index);
			}
		}
		return text;
	}

	/// <summary>
	/// Cuts at the first dot, so "x.tar.gz" gives "x".
	/// </summary>
	public static string GetNameWithoutAllExtensions(string path)
	{
		string text = GetFileName(path);
		if (text != null)
		{
			int index = text.IndexOf('.');
			if (index != -1)
			{
				text = text.Substring(0, index);
			}
		}
		return text;
	}

	public static string ToPlatformSlashes(string path)
	{
		if (System.IO.Path.DirectorySeparatorChar == '/')
		{
			return path?.Replace('\\', '/');
		}
		return path?.Replace('/', '\\');
	}

	public static string TrimTrailingSeparators(string path)
	{
		return path?.TrimEnd('/', '\\');
	}

	/// <summary>
	/// Unchanged when PlatformInfo.IsPrimaryPlatform holds; otherwise slashes become '/' and a
	/// trailing ".exe" of any case is removed.
	/// </summary>
	public static string StripExeExtension(string path)
	{
		if (path == null)
		{
			return null;
		}
		if (PlatformInfo.IsPrimaryPlatform)
		{
			return path;
		}
		path = path.Replace('\\', '/');
		if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
		{
			return path.Substring(0, path.Length - 4);
		}
		return path;
	}
}
