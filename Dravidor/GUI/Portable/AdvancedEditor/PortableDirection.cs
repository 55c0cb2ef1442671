/*
 * Names the four sides: top, bottom, left and right.
 */
namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public enum PortableDirection
	{
		Top, Bottom, Left, Right
	}
}
