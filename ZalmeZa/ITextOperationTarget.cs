/// <summary>
/// A breakpoint that a text operation targets.
/// </summary>
public interface ITextOperationTarget
{
}
