/// <summary>
/// Four independent integer insets, passed in left, top, right, bottom order.
/// </summary>
public struct Margins
{
	public int Left;
	public int Top;
	public int Right;
	public int Bottom;

	public Margins(int left, int top, int right, int bottom)
	{
		Left = left;
		Top = top;
		Right = right;
		Bottom = bottom;
	}
}
