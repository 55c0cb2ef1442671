/*
 * Event data carrying AccessRights flags, and the nested types build those flags from selection,
 * edit and modified state.
 */
using System;

public class OptionsEventArgs : EventArgs
{
	private readonly AccessRights _Flags;
	public AccessRights Flags => _Flags;

	public OptionsEventArgs(AccessRights flags = AccessRights.None)
	{
		_Flags = flags;
	}

	/// <summary>
	/// True when any bit of flag is set, so a combined mask needs one match and None always gives
	/// false.
	/// </summary>
	public bool HasFlag(AccessRights flag) => (Flags & flag) != 0;

	public class OptionFlags : OptionsEventArgs
	{
		/// <summary>
		/// This form never sets Save, because it passes isModified as false.
		/// </summary>
		public OptionFlags(bool hasSelection, bool isEditable = true)
			: base(ComputeFlags(hasSelection, isEditable, false))
		{
		}

		/// <summary>
		/// Editable means the Locked bit is clear, so Selection|Locked yields Copy alone.
		/// </summary>
		public OptionFlags(ContextFlags context)
			: base(ComputeFlags((context & ContextFlags.Selection) != 0, (context & ContextFlags.Locked) == 0, (context & ContextFlags.Modified) != 0))
		{
		}

		/// <summary>
		/// Modified adds Save, editable adds Edit, and a selection adds Copy.
		/// </summary>
		private static AccessRights ComputeFlags(bool hasSelection, bool isEditable, bool isModified = false)
		{
			AccessRights flags = AccessRights.None;
			if (isModified)
				flags |= AccessRights.Save;
			if (isEditable)
				flags |= AccessRights.Edit;
			if (hasSelection)
				flags |= AccessRights.Copy;
			return flags;
		}
	}

	public class SimpleFlagsEventArgs : OptionsEventArgs
	{
		public SimpleFlagsEventArgs(AccessRights flags)
			: base(flags)
		{
		}
	}
}
