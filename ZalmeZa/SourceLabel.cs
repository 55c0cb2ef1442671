/// <summary>
/// Pairs a label text with an optional detail; the one-argument constructor leaves Detail null.
/// </summary>
public struct SourceLabel
{
    public readonly string Text;
    public string Detail;

    public SourceLabel(string text)
    {
        Detail = null;
        Text = text;
    }

    public SourceLabel(string text, string detail)
    {
        Text = text;
        Detail = detail;
    }

    public override string ToString()
    {
        return Text;
    }
}
