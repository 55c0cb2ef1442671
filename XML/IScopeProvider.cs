using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

public interface IScopeProvider
{
	ScopeInfo EditorScope { get; }
	ScopeInfo FindScope(SourceCoordinates position, EditingParameters options);
}
