using Dravidor.AsyncTools;
using MeldeTia.Settings;
using MeldeTia.Utilities;
using Dravidor.Workspaces.Configuration;
using ZalmeZa.CloudManagement.ContextFormatting;
using ZalmeZa.CloudManagement.Dictionary;
using ZalmeZa.CloudManagement.ToolManagement;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using ZalmeZa.Serialization;
using ZalmeZa.Tools;
using System.Xml.Serialization;
using static System.Net.Mime.MediaTypeNames;


namespace ZalmeZa.Parsing.SemanticOutline.Patcher
{
	/// <summary>
	/// How a line was tagged when applying a patch: unknown origin, newly added or edited.
	/// </summary>
	public enum TaggedLineKind
	{
		Unknown, New, Edited
	}
}
