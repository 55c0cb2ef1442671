/*
 * Serializable path value holding a full path, an optional target id and a case-sensitivity flag,
 * with helpers for the file-name parts. Two paths are equal only when their target ids are the
 * same string. When both full paths are null or empty, equality depends only on the target id and
 * that emptiness. Otherwise the case flags must match, and the paths are compared character by
 * character with '\' and '/' treated as the same. Hashing lowers case and folds slashes, so it
 * agrees with equality in both modes.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

namespace ZalmeZa.Documents
{
	[Serializable]
	public struct DocumentPath
	{
		public string FullPath;
		public string TargetID;
		public bool IsCaseSensitive;

		public string Extension {get {return PathApi.GetExtension2(FullPath);}}

		public string NameWithoutExtension { get{return PathApi.GetFileNameWithoutExtension(FullPath);} }

		public string FileName { get{return PathApi.GetFileName(FullPath);} }

		public DocumentPath(string fullPath, string targetID = null, bool? isCaseSensitive = null)
		{
			FullPath = fullPath;
			TargetID = targetID;

			// With no flag given, URL-like paths are case-insensitive. With a target id, the path
			// is case-sensitive unless the current platform is ReviewStage.UnixStyle. Otherwise it
			// is case-sensitive unless the platform is ReviewStage.WindowsStyle.
			if(isCaseSensitive == null)
			{
				if ((PathApi.GetPathKind(fullPath) & PathApi.PathKind.Url) != 0)
					isCaseSensitive = false;
				else if (TargetID != null)
					isCaseSensitive = PlatformInfo.CurrentPlatform != ReviewStage.UnixStyle;
				else
					isCaseSensitive = PlatformInfo.CurrentPlatform != ReviewStage.WindowsStyle;
			}
			IsCaseSensitive = isCaseSensitive.Value;
		}

		public override string ToString() 
		{
			return FullPath;
		}

		public override bool Equals(object obj)
		{
			if (obj is DocumentPath)
			{
				var path = (DocumentPath)obj;
				return AreEqual(this, path);
			}
			return false;
		}

		static bool AreEqual(DocumentPath left, DocumentPath right)
		{
			if (right.TargetID != left.TargetID)
				return false;
			// Two empty-ish paths are equal only if both are null or both are the empty string;
			// their case flags are not compared in that case.
			if (String.IsNullOrEmpty(right.FullPath) && String.IsNullOrEmpty(left.FullPath))
				return right.FullPath == left.FullPath;
			if (right.IsCaseSensitive != left.IsCaseSensitive)
				return false;

			string f1 = left.FullPath ?? "";
			string f2 = right.FullPath ?? "";

			if (f1.Length != f2.Length)
				return false;

			for (int i = 0; i < f1.Length; i++)
			{
				char c1 = f1[i];
				char c2 = f2[i];

				// Only the left flag is tested, but the check above has already made both flags
				// the same at this point.
				if (!left.IsCaseSensitive)
				{
					c1 = Char.ToLower(c1);
					c2 = Char.ToLower(c2);
				}

				if (c1 == '\\')
					c1 = '/';
				if (c2 == '\\')
					c2 = '/';
					
				if (c1 != c2)
					return false;
			}
			
			return true;
		}

		public override int GetHashCode()
		{
			int hashCode = -1155666456;
			// The path is lowered and its slashes folded whatever the case flag, so paths equal
			// under either comparison mode share a hash. For example, "A\b" and "a/b" hash alike.
			hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(FullPath?.ToLower()?.Replace('\\', '/'));
			hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(TargetID);
			hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(IsCaseSensitive);
			return hashCode;
		}

		public DocumentPath CombineWithComponent(string subPath)
		{
			// The new path keeps the target id but not the case flag, which the constructor
			// computes again from the combined path.
			return new DocumentPath(PathApi.Combine(FullPath, subPath, SemanticsFlags), TargetID);
		}

		public DocumentPath Parent()
		{
			// The path is cut at the last '/' or '\', so "a/b/c" gives "a/b". A path with no
			// separator gives a default DocumentPath whose FullPath is null. A null FullPath
			// throws here.
			int index = FullPath.LastIndexOfAny(new char[] { '/', '\\' });
			if (index < 0)
				return new DocumentPath();
			return new DocumentPath(FullPath.Substring(0, index), TargetID);
		}

		public static bool operator ==(DocumentPath left, DocumentPath right)
		{
			return AreEqual(left, right);
		}

		public static bool operator !=(DocumentPath left, DocumentPath right)
		{
			return !AreEqual(left, right);
		}

		public bool IsValid
		{
			get
			{
				return !string.IsNullOrEmpty(FullPath);
			}
		}

		public bool ShouldIgnoreCase
		{
			get
			{
				// The result depends only on whether a target id is present, not on
				// IsCaseSensitive.
				if (TargetID != null)
					return false;
				return true;
			}
		}

		public PathSemanticsFlags SemanticsFlags
		{
			get
			{
				// Here an empty target id counts as absent, while equality and ShouldIgnoreCase
				// only test for null.
				if (!string.IsNullOrEmpty(TargetID))
					return PathSemanticsFlags.CaseSensitiveUnixPaths;
				return PathSemanticsFlags.Default;
			}
		}
	}
}
