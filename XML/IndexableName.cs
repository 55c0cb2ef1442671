using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A name that the symbol index takes from an outline node; the default value has no name.
/// </summary>
public struct IndexableName
{
	public SourceRange Range;
	public string Name;
	public string DisplayName;

	public bool IsValid() => Name != null;
}
