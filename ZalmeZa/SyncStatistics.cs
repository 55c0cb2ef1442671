/*
 * Holds counters for one synchronization run. Add sums two runs field by field, and Summary
 * renders the nonzero counts as a sentence for the user. ToString returns the summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public struct SyncStatistics
{
	public long BytesCopied, TotalBytes, BytesSkipped;
	public int FilesAttempted, FilesCopied, FilesUpToDate, FilesSkipped, FilesDeleted;
	public int SymlinksCreated, SymlinksDeleted;

	public static SyncStatistics Add(SyncStatistics a, SyncStatistics b)
	{
		return new SyncStatistics
		{
			BytesCopied = a.BytesCopied + b.BytesCopied,
			TotalBytes = a.TotalBytes + b.TotalBytes,
			BytesSkipped = a.BytesSkipped + b.BytesSkipped,
			FilesAttempted = a.FilesAttempted + b.FilesAttempted,
			FilesCopied = a.FilesCopied + b.FilesCopied,
			FilesUpToDate = a.FilesUpToDate + b.FilesUpToDate,
			FilesSkipped = a.FilesSkipped + b.FilesSkipped,
			FilesDeleted = a.FilesDeleted + b.FilesDeleted,
			SymlinksCreated = a.SymlinksCreated + b.SymlinksCreated,
			SymlinksDeleted = a.SymlinksDeleted + b.SymlinksDeleted,
		};
	}
	public string Summary()
	{
		var components = new List<string>();
		if (FilesCopied > 0)
			components.Add(string.Format("{0} files copied ({1})", FilesCopied, StringHelpers.FormatBytesTruncated(BytesCopied, true)));
		// Failures are inferred as attempted minus copied. Example: 5 attempted and 3 copied gives
		// "3 files copied (…), 2 files failed."
		if (FilesCopied != FilesAttempted)
			components.Add(string.Format("{0} files failed", FilesAttempted - FilesCopied));
		if (FilesUpToDate != 0)
			components.Add(string.Format("{0} files are up-to-date", FilesUpToDate));
		if (FilesDeleted != 0)
			components.Add(string.Format("{0} files deleted", FilesDeleted));

		var res = string.Join(", ", components.ToArray());
		// When no counter qualifies, the summary becomes "Could not find any files."
		if (res.Trim() == "")
			res = "Could not find any files";
		res += ".";
		return res;
	}

	public override string ToString()
	{
		return Summary();
	}
}
