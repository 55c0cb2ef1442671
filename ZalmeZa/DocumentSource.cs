/// <summary>
/// The files of a build output, by index, as symbol paths.
/// </summary>
public class DocumentSource
{
	readonly SymbolPath[] _Paths;

	public DocumentSource(SymbolPath[] paths)
	{
		_Paths = paths;
	}

	public SymbolPath GetDocumentPath(int index, SwitchState state)
	{
		return _Paths[index];
	}
}
