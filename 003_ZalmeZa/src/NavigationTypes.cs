/// <summary>
/// The requests of the navigation providers.
/// </summary>
public static class NavigationTypes
{
	public class NavigationRequest
	{
	}
}
