/*
 * Names window-order workaround modes: None, the zero value, or Win32.
 */
namespace Dravidor.GUI.WPF.AttachedProperties.Internal
{
	public enum WindowOrderWorkaroundMode
	{
		None,
		Win32,
	}
}
