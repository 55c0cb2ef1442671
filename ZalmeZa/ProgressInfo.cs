/// <summary>
/// Pairs an optional percentage with an optional message; a bare double? converts into one with
/// only Percent set.
/// </summary>
public struct ProgressInfo
{
    public double? Percent;
    public string Message;

    public static implicit operator ProgressInfo(double? percent)
    {
        return new ProgressInfo { Percent = percent };
    }

    public static ProgressInfo FromPercent(double? percent) => percent;
}
