/// <summary>
/// The base of the application host. AppHost holds all of its work; nothing reaches the host
/// through this type.
/// </summary>
public abstract class AppBase
{
}
