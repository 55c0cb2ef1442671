using System;

namespace MeldeTia.Settings
{
	/// <summary>
	/// Marks a dictionary field of a settings chunk whose entries are shown and saved as settings
	/// of their own.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class DictionarySettingAttribute : Attribute
	{
	}
}
