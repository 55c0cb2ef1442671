/// <summary>
/// Tells whether at least intervalMs milliseconds of local clock time have passed since the given
/// time.
/// </summary>
public static class DateTimeExtensions2
{
    public static bool IsElapsedMilliseconds(this System.DateTime time, double intervalMs)
    {
        return (System.DateTime.Now - time).TotalMilliseconds >= intervalMs;
    }
}
