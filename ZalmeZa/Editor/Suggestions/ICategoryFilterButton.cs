/*
 * Describes a checkable suggestion-category filter button: icon, label, access key, visibility and
 * a free Tag.
 */
using System;

namespace ZalmeZa.Editor.Suggestions
{
	public interface ICategoryFilterButton
	{
		Enum Icon { get; }
		string Text { get; }
		char AccessKey { get; }
		bool IsChecked { get; set; }
		object Tag { get; set; }
		bool IsVisible { get; }
	}
}
