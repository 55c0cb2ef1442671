/*
 * Event arguments passed between file selectors, path transformers and MapPath handlers, which
 * rewrite Path in place.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.FilesAndLists;

public class FileSelectionEventArgs : System.EventArgs
{
	public VisibilityState Operation;
	public string Path;
	public string RelatedVariables;
	public bool RequestRelativePaths;
	public IFileSystemAccessor FSAccessor;

	public bool HasTransformation(AutoPathTransformationTypes type) => (AllowedTransformations & type) != 0;
	/// <summary>
	/// With Operation Hidden, "C:\data\a.txt" becomes "C:\data" and newName is ignored; otherwise
	/// Path "C:\data" with "a.txt" becomes "C:\data\a.txt".
	/// </summary>
	public void ResolvePath(string newName)
	{
		if (Operation == VisibilityState.Hidden)
			Path = System.IO.Path.GetDirectoryName(Path);
		else
			Path = System.IO.Path.Combine(Path, newName);
	}

	public AutoPathTransformationTypes AllowedTransformations = AutoPathTransformationTypes.SubstituteVariables;
}

public class PathResolutionEventArgs : System.EventArgs
{
	public string ResolvedPath;
	public WrapMode PathKind;
	public IFileSystemAccessor FSAccessor;
}

public class StatusEventArgs : System.EventArgs
{
	public string Message;
}
