/// <summary>
/// Immutable integer X/Y pair; IsZero holds only when both coordinates are zero.
/// </summary>
public struct GridPoint
{
	public readonly int X;
	public readonly int Y;

	public GridPoint(int x, int y)
	{
		X = x;
		Y = y;
	}

	public bool IsZero
	{
		get { return X == 0 && Y == 0; }
	}

	public override string ToString()
	{
		return string.Format("(X={0}, Y={1})", X, Y);
	}
}
