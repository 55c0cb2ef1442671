/*
 * Three persisted boolean outline settings, stored under the "Outline" section; only
 * HideDebugNodes defaults to true.
 */
using System.Windows;
using System.Xml.Serialization;

namespace ZalmeZa.Parsing.SemanticOutline
{
	[PersistedSection("Outline")]
	public class SemanticOutlinePreferences
	{
		public bool FilterOutUnchangedItems = false;
		public bool CollapseUnchangedItems = false;
		public bool HideDebugNodes = true;
	}
}
