/// <summary>
/// ShouldSkip returns false for every argument array, including null.
/// </summary>
internal class ArgumentFilter
{
	public static bool ShouldSkip(string[] args) => false;
}
