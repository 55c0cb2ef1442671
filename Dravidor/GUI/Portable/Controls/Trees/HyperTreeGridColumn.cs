/*
 * Marker column type whose cells HyperTreeGridBox wraps with tree indentation.
 */
namespace Dravidor.GUI.Portable.Controls.Trees
{
	using System.Windows.Markup;
	using Dravidor.GUI.Portable.Controls.HyperGrid;

	[ContentProperty("CellTemplate")]
	public class HyperTreeGridColumn : HyperGridColumn
	{
	}
}
