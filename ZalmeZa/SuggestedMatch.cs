/// <summary>
/// A match that is suggested to the user.
/// </summary>
public class SuggestedMatch
{
}
