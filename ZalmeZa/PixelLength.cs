/// <summary>
/// An unsigned pixel count held as a length, fixed at construction.
/// </summary>
public class PixelLength : LengthBase
{
	public readonly ulong Value;

	public PixelLength(ulong value)
	{
		Value = value;
	}
}
