/*
 * Defines build log categories and parsed message severities.
 */
using MeldeTia.Settings;
using MeldeTia;
using ZalmeZa.Tools;
using System.CodeDom.Compiler;

namespace ZalmeZa.Parsing.BuildLog
{
	public enum BuildLogCategory
	{
		/// <summary>
		/// MaxValue aliases Build, the last category, so it equals 1.
		/// </summary>
		Configuration, Build, MaxValue = Build
	}

	public enum ParsedBuildMessageType
	{
		Error, Warning, Note
	}
}
