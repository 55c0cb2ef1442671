/*
 * Converts DateTime values to seconds since EpochTime.UnixStartTime, either truncated to int or
 * clamped to the range 0 to long.MaxValue.
 */
using System;

public static class DateTimeExtensions
{
	public static int ToUnixSeconds(this DateTime time)
	{
		return (int)(time - EpochTime.UnixStartTime).TotalSeconds;
	}

	public static long ToUnixSecondsClamped(this DateTime time)
	{
		if (time < EpochTime.UnixStartTime)
			return 0;
		double seconds = (time - EpochTime.UnixStartTime).TotalSeconds;
		if (seconds > long.MaxValue)
			return long.MaxValue;
		return (long)seconds;
	}
}
