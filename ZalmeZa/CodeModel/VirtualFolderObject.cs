/*
 * Represents a virtual folder tree: each node wraps a folder and lists child folder nodes and
 * matched items. URL is built by walking up through Parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeZa.CodeModel
{
	public class VirtualFolderObject : IUniqueItem
	{
		public VirtualProjectItemFolder Folder;
		public VirtualFolderObject Parent;

		public string Name => Folder.Name;

		public List<VirtualFolderObject> SubfolderObjects = new List<VirtualFolderObject>();
        public List<IUniqueItem> MatchedItems = new List<IUniqueItem>();

        public VirtualFolderObject(VirtualProjectItemFolder folder, VirtualFolderObject parent)
        {
			// A null folder raises ArgumentException.
			Folder = folder ?? throw new ArgumentException("folder");
			Parent = parent;
		}

        public virtual string UniqueID
        {
			// This ID depends only on this folder's name, while URL includes the ancestors too.
			get { return "vfolder:" + Folder?.Name; }
		}


		public string URL
		{
			get
			{
				return (Parent?.URL ?? "vfolder:/") + "/" + Folder?.Name;
			}
		}

        /// <summary>
        /// Subfolders come first, then matched items.
        /// </summary>
        public IEnumerable<IUniqueItem> Contents => SubfolderObjects.Cast<IUniqueItem>().Concat(MatchedItems);
	}
}
