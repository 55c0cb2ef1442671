/*
 * A presentable list setting that creates its own item editor from a string editing context.
 */
using MeldeTia.Settings;
using MeldeTia.Trees.Presentable;

namespace Dravidor.GUI.Portable.Lists
{
	public interface IPresentableListSettingWithCustomEditor : IPresentableListSetting, IPresentableTreeNodeWithHighlightBlocks
	{
		object CreateItemEditor(IStringEditingContext context);
	}
}
