/// <summary>
/// The change that a listener is told of.
/// </summary>
public class ChangeNotification
{
}
