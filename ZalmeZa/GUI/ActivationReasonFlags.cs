using System;

namespace ZalmeZa.GUI
{
	/// <summary>
	/// Bit flags; a reason may combine several of these values.
	/// </summary>
	[Flags]
	public enum ActivationReasonFlags
	{
		None,
		/// <summary>The activation happened because of the explicit user action (i.e. clicking on a related element).</summary>
		DirectUserRequest = 1,
		/// <summary>The GUI element can and should be implicitly activated to provide full context for the operation, but it is not required to successfuly complete it.</summary>
		RequiresControlInstance = 2,
		/// <summary>Some elements will by default provide extra context by activating related GUI elements.</summary>
		ImplicitByDefault = 4,
		/// <summary>The context item is not critical enough to be activated immediatelly, but maybe it could be done with some delay.</summary>
		DelayedByDefault = 8,

	}
}
