/*
 * An empty Label subclass, giving headers their own type that styles can target.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class HeaderLabel : Label
	{

	}
}
