/// <summary>
/// Pairs a start and an end editor line, with no check of either.
/// </summary>
public struct LineRange3
{
	public IEditorLine Start, End;
	public LineRange3(IEditorLine start, IEditorLine end)
	{
		Start = start;
		End = end;
	}
}
