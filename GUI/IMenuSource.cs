using System.Collections.Generic;
using System.Windows.Controls;

/// <summary>
/// Something that offers a menu, such as the state behind the editor's drop-down arrows. Written
/// from its callers (DropDownArrow, ContextMenuBuilder).
/// </summary>
public interface IMenuSource
{
	IEnumerable<IMenuItem> GetMenuItems();
}

/// <summary>
/// Builds the context menu of an IMenuSource through the app host, so that its items look and
/// report errors as the host's other menus do.
/// </summary>
public static class ContextMenuBuilder
{
	public static ContextMenu BuildContextMenu(IMenuSource source, AppHost host)
	{
		var menu = new ContextMenu();
		host.BuildMenu(menu, source.GetMenuItems(), item => new ContextMenuItem(item.Text, item.Execute, item.Icon), true);
		return menu;
	}
}
