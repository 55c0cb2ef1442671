/*
 * Attribute carrying a settings page path plus either a subpage level or a kind, each set by one
 * of the two constructors; CategoryName and PathIsRelative are set only by assigning the fields.
 */
using System;

namespace MeldeTia.Text
{
	[Transient]
	public class ObservableSettingsPageAttribute : Attribute
	{
		public readonly string PagePath;
		public const string PagePathSeparator = "\\";
		public string CategoryName;
		public int RemainingSubpageLevel;
		public bool PathIsRelative;

		public ObservableSettingsPageKind Kind;

		public ObservableSettingsPageAttribute(string path, int remainingSubpages = 0)
		{
			PagePath = path;
			RemainingSubpageLevel = remainingSubpages;
		}

		public ObservableSettingsPageAttribute(string path, ObservableSettingsPageKind kind)
		{
			PagePath = path;
			Kind = kind;
		}
	}
}
