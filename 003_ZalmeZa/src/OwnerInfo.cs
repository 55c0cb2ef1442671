using System;

/// <summary>
/// The icon and name of the node that owns an item.
/// </summary>
public class OwnerInfo
{
	public readonly Enum Icon;
	public readonly string Name;

	public OwnerInfo(Enum icon, string name)
	{
		Icon = icon;
		Name = name;
	}
}
