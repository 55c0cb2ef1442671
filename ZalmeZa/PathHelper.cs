using System;
using System.Collections.Generic;

/// <summary>
/// Forward-slash paths, as on the remote (Unix) side of a sync or an archive: joining, splitting,
/// normalizing and relating them.
/// </summary>
public static partial class PathHelper
{
	public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// Drops empty and "." parts, resolves ".." against the part before it and removes a trailing
	/// slash; a leading slash stays. "a//b/./c/../d/" gives "a/b/d".
	/// </summary>
	public static string Normalize(string path)
	{
		if (path == null)
			return null;
		var parts = new List<string>();
		foreach (var part in path.Split('/'))
		{
			if (part == "" || part == ".")
				continue;
			if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
				parts.RemoveAt(parts.Count - 1);
			else
				parts.Add(part);
		}
		string result = string.Join("/", parts);
		return path.StartsWith("/") ? "/" + result : result;
	}

	public static bool IsRelative(string path) => !string.IsNullOrEmpty(path) && path[0] != '/';

	/// <summary>
	/// An absolute right side replaces the left one.
	/// </summary>
	public static string Combine(string left, string right)
	{
		if (string.IsNullOrEmpty(left))
			return right;
		if (string.IsNullOrEmpty(right))
			return left;
		if (right[0] == '/')
			return right;
		return left.TrimEnd('/') + "/" + right;
	}

	/// <summary>
	/// The part before the last slash: "" for a bare name and "/" for a file in the root.
	/// </summary>
	public static string GetDirectoryName(string path)
	{
		int index = path.LastIndexOf('/');
		if (index < 0)
			return "";
		return index == 0 ? "/" : path.Substring(0, index);
	}

	public static string GetFileName(string path)
	{
		return path.Substring(path.LastIndexOf('/') + 1);
	}

	/// <summary>
	/// The file name of a Windows or Unix path, in quotes: C:\gcc\bin\make.exe gives "make.exe".
	/// Null stays null.
	/// </summary>
	public static string ShortenAndQuote(string path)
	{
		if (path == null)
			return null;
		return "\"" + path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1) + "\"";
	}

	public static string GetParentDirectory(string path)
	{
		return GetDirectoryName(path.Length > 1 ? path.TrimEnd('/') : path);
	}

	public static string TrimExtension(string name)
	{
		int dot = name.LastIndexOf('.');
		return dot > name.LastIndexOf('/') && dot > 0 ? name.Substring(0, dot) : name;
	}

	/// <summary>
	/// The path of target relative to the directory baseDir, both normalized first. Outside
	/// baseDir the result climbs with "..", or is null when allowParentSteps is false.
	/// </summary>
	public static string GetRelativePath(string baseDir, string target, bool allowParentSteps)
	{
		var from = Normalize(baseDir).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
		var to = Normalize(target).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
		int common = 0;
		while (common < from.Length && common < to.Length && from[common] == to[common])
			common++;
		if (common < from.Length && !allowParentSteps)
			return null;
		var parts = new List<string>();
		for (int i = common; i < from.Length; i++)
			parts.Add("..");
		for (int i = common; i < to.Length; i++)
			parts.Add(to[i]);
		return parts.Count == 0 ? "." : string.Join("/", parts);
	}
}
