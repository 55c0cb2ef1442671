using System.Runtime.InteropServices;

namespace MeldeTia
{
	/// <summary>
	/// Where one group of a regex match lies in the text: its start index and length. The native
	/// regex engine fills arrays of it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BasicRegexGroup
	{
		public int Index;
		public int Length;
	}
}
