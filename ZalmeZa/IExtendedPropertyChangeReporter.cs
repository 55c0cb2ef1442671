/// <summary>
/// Reports the property changes of a move.
/// </summary>
public interface IExtendedPropertyChangeReporter
{
}
