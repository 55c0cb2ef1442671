/// <summary>
/// Both methods ignore their text, so calls here produce no output.
/// </summary>
public static class StubHelper
{
	public static void WriteLine(string text)
	{
	}

	public static void WriteWarning(string text)
	{
	}
}
