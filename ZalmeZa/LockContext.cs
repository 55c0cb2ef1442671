/// <summary>
/// What a group is locked or unlocked for.
/// </summary>
public class LockContext
{
}
