using System;

/// <summary>
/// Checks of how much time has passed.
/// </summary>
public static class TimeHelpers
{
	/// <summary>
	/// True when at least milliseconds have passed since the given local time.
	/// </summary>
	public static bool HasElapsed(DateTime since, int milliseconds) => (DateTime.Now - since).TotalMilliseconds >= milliseconds;
}
