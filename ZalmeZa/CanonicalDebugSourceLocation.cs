/*
 * Value type pairing a canonical document path with a one-based line number, giving it value
 * equality, hashing, a readable string form and deconstruction. Equality and hashing both go
 * through the default comparers of the two members. So two locations match exactly when their
 * paths are equal under CanonicalDocumentPath.Equals and their line numbers are the same.
 */
using MeldeTia.Tools;
using ZalmeZa.Documents;
using System;

public struct CanonicalDebugSourceLocation : IEquatable<CanonicalDebugSourceLocation>
{
	public CanonicalDocumentPath Path
	{
		[Flag]
		get;
		set;
	}

	/// <summary>
	/// Starts at 1.
	/// </summary>
	public int OneBasedLine
	{
		[Flag]
		get;
		set;
	}

	#region Constructors
	public CanonicalDebugSourceLocation(CanonicalDocumentPath canonicalDocumentPath, int oneBasedLine)
	{
		this.Path = canonicalDocumentPath;
		this.OneBasedLine = oneBasedLine;
	}
	#endregion

	#region ToString()
	[Flag]
	public override string ToString()
	{
		var result = new System.Text.StringBuilder();
		result.Append("CanonicalDebugSourceLocation");
		result.Append(" { ");
		if (this.__DebugStringProperties(result))
			result.Append(' ');
		result.Append('}');
		return result.ToString();
	}

	#region __DebugStringProperties()
	[Flag]
	bool __DebugStringProperties(System.Text.StringBuilder result)
	{
		result.Append("Path = ");
		result.Append(this.Path.ToString());

		result.Append(", OneBasedLine = ");
		result.Append(this.OneBasedLine.ToString());
		return true;
	}
	#endregion
	#endregion

	#region Equality helpers
	public static bool IsNotEqual(CanonicalDebugSourceLocation lhs, CanonicalDebugSourceLocation rhs)
	{
		return !IsEqual(lhs, rhs);
	}

	public static bool IsEqual(CanonicalDebugSourceLocation lhs, CanonicalDebugSourceLocation rhs)
	{
		return lhs.Equals(rhs);
	}
	#endregion

	#region GetHashCode()
	[Flag]
	public override int GetHashCode()
	{
		// The path hash and the line hash are combined by multiply-and-add. Equal locations get
		// equal hashes because both parts come from the same comparers that Equals uses.
		var hash = System.Collections.Generic.EqualityComparer<CanonicalDocumentPath>.Default.GetHashCode(this.Path);
		hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.OneBasedLine);
		return hash;
	}
	#endregion

	#region Equals()
	[Flag]
	public override bool Equals(object obj)
	{
		// The exact-type test rejects null and boxed values of any other type, such as a boxed
		// CanonicalDocumentPath, before the unboxing cast.
		if (obj == null || GetType() != obj.GetType())
			return false;
		return this.Equals((CanonicalDebugSourceLocation)obj);
	}

	[Flag]
	public bool Equals(CanonicalDebugSourceLocation other)
	{
		return
			System.Collections.Generic.EqualityComparer<CanonicalDocumentPath>.Default.Equals(this.Path, other.Path) &&
			System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.OneBasedLine, other.OneBasedLine);
	}
	#endregion

	#region Deconstruct()
	[Flag]
	public void Deconstruct(out CanonicalDocumentPath path, out int oneBasedLine)
	{
		path = this.Path;
		oneBasedLine = this.OneBasedLine;
	}
	#endregion
}
