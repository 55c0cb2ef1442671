/*
 * An Expander subclass that declares no members of its own.
 */
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class SimpleExpander : Expander
    {
	}
}
