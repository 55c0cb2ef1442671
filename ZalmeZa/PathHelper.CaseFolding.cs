public static partial class PathHelper
{
	/// <summary>
	/// The form in which archive names are compared when case does not matter: lower case, in the
	/// invariant culture.
	/// </summary>
	public static string CasePreservingToLower(string path)
	{
		return path?.ToLowerInvariant();
	}
}
