/*
 * Named node in a tree of virtual project folders: it holds child folders and a list of content
 * strings, and shows as its name.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using ZalmeZa.Commands;

namespace ZalmeZa.CodeModel
{
	public class VirtualProjectItemFolder
	{
		public string Name = "New Virtual Folder";
		public List<VirtualProjectItemFolder> Subfolders = new List<VirtualProjectItemFolder>();
		/// <summary>
		/// Entries are plain strings. Nothing here checks them or removes duplicates.
		/// </summary>
		public List<string> Contents = new List<string>();

		public override string ToString()
		{
			return Name;
		}
	}
}
