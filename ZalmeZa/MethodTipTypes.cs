/// <summary>
/// The requests of the method tip providers.
/// </summary>
public static class MethodTipTypes
{
	public class MethodTipRequest
	{
	}
}
