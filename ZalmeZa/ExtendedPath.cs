/*
 * Wraps a path string and works on it as a backslash-delimited path with the \\?\ extended-length
 * prefix, but only when PlatformInfo.IsPrimaryPlatform holds; otherwise each operation hands the
 * string to PathApi or PathHelper unchanged. FromPath adds the prefix, PlainPath and RemovePrefix
 * strip it, and Combine and GetParent build new wrappers by string work alone, without touching
 * the file system.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Linq;
using System.Xml.Serialization;

public struct ExtendedPath
{
	public readonly string Value;

	public string NormalizedPath { get { return PathApi.NormalizeDotSegments(Value); } }

	ExtendedPath(string value) { Value = value; }

	/// <summary>
	/// On the primary platform, converts the path to the extended-length form using backslashes as delimiters.
	/// </summary>
	public static ExtendedPath FromPath(string value)
	{
		if(!PlatformInfo.IsPrimaryPlatform)
			return new ExtendedPath(value);

		// An already prefixed \\?\ path also starts with a double backslash, so it is never
		// prefixed twice.
		if (value.StartsWith(@"\\"))  //UNC paths are already in canonical form
			return new ExtendedPath(value);
		else
			return new ExtendedPath(@"\\?\" + value.Replace('/', '\\').TrimEnd('\\'));
	}
	public string PlainPath { get { return RemovePrefix(Value); } }

	public static string RemovePrefix(string path)
	{
		if (!PlatformInfo.IsPrimaryPlatform)
			return path;

		if(path?.StartsWith(@"\\?\") == true)
			return path.Substring(4);
		else
			return path;
	}

	public ExtendedPath Combine(string delta)
	{
		if (!PlatformInfo.IsPrimaryPlatform)
			return new ExtendedPath(PathApi.Combine(Value, delta, MeldeTia.Tools.PathSemanticsFlags.Default));

		// A delta with separators or dots is walked one segment at a time: '..' steps up through
		// GetParent, and empty or '.' segments are dropped, so "a//./b" appends a and then b.
		if (delta.Contains('\\') || delta == ".." || delta == "." || delta.Contains('/'))
		{
			ExtendedPath result = this;
			foreach (var n in delta.Replace('/', '\\').Split('\\'))
			{
				if (n == "" || n == ".")
					continue;
				if (n == "..")
					result = result.GetParent();
				else
					result = new ExtendedPath(result.Value + @"\" + n);
			}
			return result;
		}
		else
			return new ExtendedPath(Value + @"\" + delta.Replace('/', '\\'));
	}

	public override string ToString()
	{
		return Value;
	}

	public ExtendedPath GetParent()
	{
		if(!PlatformInfo.IsPrimaryPlatform)
			return new ExtendedPath(PathHelper.GetParentDirectory(Value));

		// A value with no backslash, such as a bare name, has no parent and throws.
		var n = PathApi.NormalizeDotSegments(Value).LastIndexOf('\\');
		if (n == -1)
			throw new Exception("Cannot get parent path for " + Value);
		return new ExtendedPath(Value.Substring(0, n));
	}

	public static ExtendedPath Wrap(string value) { return new ExtendedPath(value); }
}
