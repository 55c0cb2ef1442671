using System.IO;

public static class PathUtils
{
	/// <summary>
	/// The project's name: its file's name without the extension.
	/// </summary>
	public static string GetProjectName(string projectFile) => Path.GetFileNameWithoutExtension(projectFile);

	/// <summary>
	/// A package's path as its key: full, with forward slashes and no trailing slash.
	/// </summary>
	public static string SanitizePackagePath(string path) => Path.GetFullPath(path).Replace('\\', '/').TrimEnd('/');
}
