/// <summary>
/// What the editor hands to a driver when it opens a session on a document.
/// </summary>
public class SessionContext
{
}
