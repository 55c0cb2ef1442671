/// <summary>
/// The project item that owns a document: its icon and its name.
/// </summary>
public class OwnerInfo
{
	public readonly object Icon;
	public readonly string Name;

	public OwnerInfo(object icon, string name)
	{
		Icon = icon;
		Name = name;
	}
}
