/*
 * Groups category filters with a summary string and an array of global command buttons.
 */
namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public interface ICategoryBasedFilterCollection
	{
		ICategoryBasedFilter[] Filters { get; }
		string Summary { get; }
		ZalmeZa.Editor.Suggestions.ICategoryFilterButton[] GlobalCommands { get; }
	}
}
