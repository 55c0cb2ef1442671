namespace VisualGDB.CMakeClient
{
	/// <summary>
	/// The icons of the nodes that the CMake client adds to a project's tree.
	/// </summary>
	public enum CMakeImageIndex
	{
		Warning,
	}
}
