/*
 * Names three list box orientations: vertical, horizontal and tabular.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public enum AdvancedListBoxOrientation
	{
		Vertical,
		Horizontal,
		Tabular,
	}
}
