/// <summary>
/// A position in a hex view that the view scrolls to once its layout is known.
/// </summary>
public class LengthBase
{
}
