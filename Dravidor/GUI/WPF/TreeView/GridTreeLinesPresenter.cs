/*
 * Tree-line element from TreeGridCellHost with an added settable DivertMouseClicks flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Dravidor.GUI.WPF.TreeView
{
	public class GridTreeLinesPresenter : TreeGridCellHost.TreeLineElement
	{
		public bool DivertMouseClicks { get; set; }
	}
}
