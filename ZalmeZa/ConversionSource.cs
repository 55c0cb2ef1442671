/// <summary>
/// The input of a converter.
/// </summary>
public class ConversionSource
{
}
