using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>
/// The base of the helpers that a tree grid (a Selector over the flattened tree rows) hands its
/// keyboard and mouse events to.
/// </summary>
public abstract class TreeGridViewBase
{
	protected readonly Selector Owner;

	protected TreeGridViewBase(Selector owner)
	{
		Owner = owner;
		OnInitializeVisuals();
	}

	protected virtual void OnInitializeVisuals()
	{
	}

	/// <summary>
	/// Selects the row delta places away from the item, when there is one, and brings it into view.
	/// </summary>
	protected void FindAndSelectVisibleItem(object item, int delta)
	{
		int index = Owner.Items.IndexOf(item) + delta;
		if (index < 0 || index >= Owner.Items.Count)
			return;
		Owner.SelectedIndex = index;
		(Owner as ListBox)?.ScrollIntoView(Owner.Items[index]);
	}
}
