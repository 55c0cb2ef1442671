/// <summary>
/// The methods ignore their text, so calls here produce no output.
/// </summary>
public static class StubHelper
{
	public static void WriteLine(string text)
	{
	}

	public static void WriteWarning(string text)
	{
	}

	/// <summary>
	/// Marks a code path that is not finished yet.
	/// </summary>
	public static void Unfinished(string text)
	{
	}
}
