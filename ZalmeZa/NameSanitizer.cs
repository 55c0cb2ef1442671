using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Local (Windows-style) paths and names: full canonical paths, the path of one below another,
/// and names made safe for a file or for display.
/// </summary>
public static class NameSanitizer
{
	public enum SanitizeOptions
	{
		None,
		/// <summary>
		/// Also replaces the characters a file name can't hold, path separators included.
		/// </summary>
		FileName,
	}

	/// <summary>
	/// Characters that can't stand in the name are replaced by '_'; control characters always are.
	/// </summary>
	public static string Sanitize(string name, SanitizeOptions options = SanitizeOptions.None)
	{
		if (name == null)
			return null;
		char[] invalid = options == SanitizeOptions.FileName ? Path.GetInvalidFileNameChars() : Path.GetInvalidPathChars();
		StringBuilder result = new StringBuilder(name.Length);
		foreach (char c in name)
			result.Append(char.IsControl(c) || invalid.Contains(c) ? '_' : c);
		return result.ToString();
	}

	public static string ForwardSlashes(string path)
	{
		return path?.Replace('\\', '/');
	}

	public static bool IsAbsolute(string path)
	{
		return !string.IsNullOrEmpty(path) && Path.IsPathRooted(path);
	}

	/// <summary>
	/// The full path with "." and ".." resolved and no trailing separator, except for a root.
	/// </summary>
	public static string CanonicalizePath(string path)
	{
		string full = Path.GetFullPath(path);
		string root = Path.GetPathRoot(full);
		if (full.Length > root.Length)
			full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		return full;
	}

	/// <summary>
	/// The path of path relative to the directory dir, compared without case and joined with
	/// backslashes: "." when they are the same. Outside dir the result climbs with "..", or is null
	/// when allowParentSteps is false or the two have different roots.
	/// </summary>
	public static string GetPathDifferenceFromDirPath(string dir, string path, bool allowParentSteps)
	{
		char[] separators = { '\\', '/' };
		string[] from = CanonicalizePath(dir).Split(separators, StringSplitOptions.RemoveEmptyEntries);
		string[] to = CanonicalizePath(path).Split(separators, StringSplitOptions.RemoveEmptyEntries);
		int common = 0;
		while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], StringComparison.OrdinalIgnoreCase))
			common++;
		if (common < from.Length && (!allowParentSteps || common == 0))
			return null;
		List<string> parts = new List<string>();
		for (int i = common; i < from.Length; i++)
			parts.Add("..");
		for (int i = common; i < to.Length; i++)
			parts.Add(to[i]);
		return parts.Count == 0 ? "." : string.Join("\\", parts);
	}
}
