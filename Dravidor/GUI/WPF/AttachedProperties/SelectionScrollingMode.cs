/*
 * Names three selection scrolling modes with explicit values 0, 1 and 2.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	[SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
	public enum SelectionScrollingMode
	{
		None = 0,
		Simple = 1,
		CenterView = 2,
	}
}
