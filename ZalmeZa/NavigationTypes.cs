/// <summary>
/// The requests of the navigation providers.
/// </summary>
public static class NavigationTypes
{
	public class NavigationRequest
	{
		/// <summary>
		/// Where navigation was asked for: the token there and its text.
		/// </summary>
		public ParseLocation Details;
	}
}
