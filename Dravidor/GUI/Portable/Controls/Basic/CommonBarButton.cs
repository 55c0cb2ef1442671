using System;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public enum CommonBarButton
	{
		None,
		/// <summary>
		/// OK, Cancel and Apply are distinct bits, so a combined value is their bitwise OR;
		/// OKCancelApply is 1 | 2 | 4 = 7.
		/// </summary>
		OK = 1, Cancel = 2, Apply = 4,

		//As Flags cannot be used to guide editors, these values are used to create drop-down lists
		OKCancel = OK | Cancel,
		/// <summary>
		/// The enum carries no Flags attribute, so only these named combinations appear in an
		/// editor's drop-down list.
		/// </summary>
		OKCancelApply = OK | Cancel | Apply,
	}
}
