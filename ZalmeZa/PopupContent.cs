/// <summary>
/// The content that an editor shows in a popup.
/// </summary>
public class PopupContent
{
}
