/// <summary>
/// How many files, and bytes in them, a download wrote; saved as XML beside the download.
/// </summary>
public class DirectoryStatistics
{
	public int TotalFiles;
	public long TotalBytes;
}
