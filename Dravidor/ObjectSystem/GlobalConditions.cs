using System;

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// Where a command is shown: a command whose mask holds none of the program's current
	/// conditions is hidden.
	/// </summary>
	[Flags]
	public enum GlobalConditions
	{
		None = 0,
		IDE = 1,
	}
}
