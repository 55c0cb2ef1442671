/*
 * Compares and hashes strings as paths, turning every backslash into a forward slash before
 * delegating to the wrapped StringComparer. As a result, "a\b" and "a/b" are equal and hash alike,
 * and null passes through unchanged.
 */
using System;
using System.Collections.Generic;

public class PathComparer : IComparer<string>, IEqualityComparer<string>
{
	private readonly StringComparer mStringComparer;

	public PathComparer(StringComparer stringComparer)
	{
		mStringComparer = stringComparer;
	}

	public int Compare(string x, string y)
	{
		return mStringComparer.Compare(x?.Replace('\\', '/'), y?.Replace('\\', '/'));
	}

	public bool Equals(string x, string y)
	{
		return Compare(x, y) == 0;
	}

	public int GetHashCode(string obj)
	{
		// The hash uses the same normalization as Compare, so equal paths share a hash bucket.
		return mStringComparer.GetHashCode(obj?.Replace('\\', '/'));
	}

	public static readonly PathComparer InvariantCulture = new PathComparer(StringComparer.InvariantCulture);
	public static readonly PathComparer InvariantCultureIgnoreCase = new PathComparer(StringComparer.InvariantCultureIgnoreCase);
}
