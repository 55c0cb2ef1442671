/// <summary>
/// Answers whether a count or size passes limits fixed at construction: a limit of zero or less
/// turns its check off, and only values strictly above a limit fail. Revision is a plain settable
/// value.
/// </summary>
public class LimitChecker
{
    private readonly int _SizeLimit;
    private readonly int _CountLimit;
    private int _Revision;

    public LimitChecker(int sizeLimit = 0, int countLimit = 0)
    {
        _SizeLimit = sizeLimit;
        _CountLimit = countLimit;
    }

    internal int Revision
    {
        get => _Revision;
        set => _Revision = value;
    }

    public virtual bool IsBeyondLimit(long count, long size)
    {
        if (_SizeLimit > 0 && size > _SizeLimit)
            return true;
        if (_CountLimit > 0 && count > _CountLimit)
            return true;
        return false;
    }
}
