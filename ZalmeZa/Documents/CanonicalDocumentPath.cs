/*
 * Wraps a DocumentPath built by Make, which turns relative local paths into absolute ones so that
 * different spellings of one file compare and hash alike.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

namespace ZalmeZa.Documents
{
	public struct CanonicalDocumentPath
	{
		public readonly DocumentPath ActualPath;

		CanonicalDocumentPath(DocumentPath documentPath)
		{
			ActualPath = documentPath;
		}

		public override bool Equals(object obj)
		{
			if(obj is CanonicalDocumentPath)
			{
				var cp = (CanonicalDocumentPath)obj;
				return EqualityComparer<DocumentPath>.Default.Equals(ActualPath, cp.ActualPath);
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Offsets the wrapped path's hash by a constant; equal wrapped paths still hash alike
			// because DocumentPath's hash ignores case and slash direction.
			return 1789218704 + ActualPath.GetHashCode();
		}

		public override string ToString()
		{
			return ActualPath.ToString();
		}

		public static CanonicalDocumentPath Make(DocumentPath path)
		{
			string realPath = null;
			if(path.TargetID == null)
			{
				try
				{
					// Only paths whose target id is null are resolved, and only when they are
					// non-empty, contain no "://" and do not start with '/'. Any exception from
					// GetFullPath is swallowed, and the path falls back to PathHelper.Normalize.
					// For example, "src\a.cs" becomes absolute against the process's current
					// directory.
					if (!string.IsNullOrEmpty(path.FullPath) && !path.FullPath.Contains("://") && !path.FullPath.StartsWith("/"))
						realPath = System.IO.Path.GetFullPath(path.FullPath);
				}
				catch
				{ }
			}
			return new CanonicalDocumentPath(new DocumentPath(realPath ?? PathHelper.Normalize(path.FullPath), path.TargetID, path.IsCaseSensitive));
		}
	}
}
