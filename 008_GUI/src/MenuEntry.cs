using System;

/// <summary>
/// What AppHost.BuildMenu shows for one item: its title, check mark, icon and click action. The
/// click action is read again at each click.
/// </summary>
public abstract class MenuEntry
{
	public abstract string GetTitle();

	public abstract bool IsChecked();

	/// <summary>
	/// The icon, as IconProvider.GetImage takes it; null for none.
	/// </summary>
	public abstract object GetImageUri();

	public abstract Action GetOnClick();
}
