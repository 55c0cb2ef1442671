/*
 * Declares the line ending choices; PlatformDefault is listed first, so it is the zero and default
 * value.
 */
using System.ComponentModel;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Tokenizer;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using System.Windows;
using ZalmeZa.Parsing;
using System.ComponentModel.Design;
using MeldeTia.Settings;

namespace ZalmeZa.Editor.Interfaces
{
	public enum LineEndingMode
	{
		PlatformDefault, CRLF, LF
	}
}
