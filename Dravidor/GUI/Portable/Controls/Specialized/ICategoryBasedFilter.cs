/*
 * Describes one filter category with name, icon, indent and a three-state nullable enabled flag.
 */
namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public interface ICategoryBasedFilter
	{
		string Name { get; }
		bool? IsEnabled { get; set; }
		object Icon { get; }
		int Indent { get; }
		void SetEnabled(bool hard, bool recursive = false);
	}
}
