using ZalmeZa.FileFormats.TraceFiles;

public static class TracepointExtensions
{
	/// <summary>
	/// Parses the name as a number: true if it is positive, null if it is not a number
	/// </summary>
	public static bool? ParseEnabled(this IFrameInfo tp)
	{
		int value;
		if (int.TryParse(tp.Name, out value))
		{
			return value > 0; 
		}
		return null;
	}
}
