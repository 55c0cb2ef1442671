/*
 * Lists the kinds a tagged line can have; Unknown comes first, so a default value is Unknown.
 */
using MeldeTia.Settings;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using ZalmeZa.Tools;
using System.Xml.Serialization;
using static System.Net.Mime.MediaTypeNames;


namespace ZalmeZa.Parsing.SemanticOutline.Patcher
{
	public enum TaggedLineKind
	{
		Unknown, New, Edited, Plain, Assertion
	}
}
