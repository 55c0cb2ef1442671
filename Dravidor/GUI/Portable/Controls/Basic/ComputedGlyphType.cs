/*
 * Names five computed glyph shapes; HollowLeftArrow, listed first, is the zero and default value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	[SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
	public enum ComputedGlyphType
	{
		HollowLeftArrow,
		DownTriangle,
		RightTriangle,
		Plus,
		Close,
	}
}
