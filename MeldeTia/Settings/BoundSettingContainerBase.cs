/*
 * Base for setting containers that list their child nodes and are named by their own path element
 * name.
 */
using System.Collections.Generic;

namespace MeldeTia.Settings
{
	public abstract class BoundSettingContainerBase : VirtualPathElement, IEnumerableSetting, IBoundSettingNode
	{
		public abstract IEnumerable<IBoundSettingNode> EnumerateItems();

		public virtual string Name => NameOnly;

		protected BoundSettingContainerBase() : base(null)
		{
		}
	}
}
