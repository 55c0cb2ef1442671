/*
 * An empty Button subclass, a separate type for styles to target, with ordinary button behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class HyperlinkButton : Button
	{

	}
}
