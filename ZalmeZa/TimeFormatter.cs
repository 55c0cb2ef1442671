/*
 * Turns times and durations into short readable strings and parses byte counts with decimal K, M
 * and G suffixes. The duration formatter picks the largest fitting unit and always shows a sign.
 * The time-ago formatter measures against the local clock, stepping through seconds, minutes,
 * hours, days, 30-day months and years.
 */
using System;
using System.Linq;

public static class TimeFormatter
{
    /// <summary>
    /// A trace time as hours, minutes, seconds and milliseconds of its day.
    /// </summary>
    public static string FormatTimestampDifferenceWithDefaultUnits(DateTime time)
    {
        // Invariant culture keeps the separators fixed whatever the current culture is.
        return time.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Minutes and seconds are truncated, and smaller units are formatted with N0, which rounds. 90
    /// gives "+1 minutes", 2.5 gives "+2 seconds", 0.00125 gives "+1 ms" and 0 gives "+0 ns".
    /// </summary>
    public static string FormatDuration(double seconds)
    {
        string sign = seconds >= 0 ? "+" : "-";
        seconds = Math.Abs(seconds);
        if (seconds >= 60)
            return String.Format("{0}{1} minutes", sign, (int)(seconds / 60));
        if (seconds >= 1)
            return String.Format("{0}{1} seconds", sign, (int)seconds);
        seconds = seconds * 1000;
        if (seconds >= 1)
            return String.Format("{0}{1:N0} ms", sign, seconds);
        seconds = seconds * 1000;
        if (seconds >= 1)
            return String.Format("{0}{1:N0} μs", sign, seconds);
        seconds = seconds * 1000;
        return String.Format("{0}{1:N0} ns", sign, seconds);
    }

    /// <summary>
    /// MinValue gives an empty string and future times give "now". Total seconds are rounded once,
    /// and each larger unit then uses integer division, so 7250 seconds gives 120 minutes and then
    /// "2 hours ago".
    /// </summary>
    public static string FormatTimeAgo(DateTime time)
    {
        if (time == DateTime.MinValue)
            return "";
        var seconds = (int)Math.Round((DateTime.Now - time).TotalSeconds);
        if (seconds < 1)
            return "now";
        if (seconds == 1)
            return "1 second ago";
        if (seconds < 60)
            return $"{seconds} seconds ago";
        int minutes = seconds / 60;
        if (minutes == 1)
            return $"{minutes} minute ago";
        if (minutes < 60)
            return $"{minutes} minutes ago";
        int hours = minutes / 60;
        if (hours == 1)
            return $"{hours} hour ago";
        if (hours < 24)
            return $"{hours} hours ago";
        int days = hours / 24;
        if (days == 1)
            return $"{days} day ago";
        if (days < 30)
            return $"{days} days ago";
        int months = days / 30;
        if (months == 1)
            return $"{months} month ago";
        if (months < 12)
            return $"{months} months ago";
        return $"{days / 365} years ago";
    }

    /// <summary>
    /// Parses the leading digits, then looks only at the first non-space character after them. K, M
    /// and G in either case multiply by 1000, 10^6 and 10^9, and any other character is ignored. "
    /// 12 mb" gives 12000000 and "1.5G" gives 1. Null, empty, non-numeric or too-long digit strings
    /// give 0.
    /// </summary>
    public static long ParseByteCount(string text)
    {
        text = text?.Trim();
        if(string.IsNullOrEmpty(text))
            return 0;
        var v = new string(text.TakeWhile(char.IsDigit).ToArray());
        if (!long.TryParse(v, out var r))
            return 0;
        var u = text.Substring(v.Length).TrimStart();
        if (u.Length == 0)
            return r;
        switch (char.ToUpper(u[0]))
        {
            case 'K':
                return r * 1000;
            case 'M':
                return r * 1000000;
            case 'G':
                return r * 1000000000;
            default:
                return r;
        }
    }
}
