/// <summary>
/// What the editor hands to a session when text is pasted into it.
/// </summary>
public class PasteContext
{
}

public class ClipboardData
{
}
