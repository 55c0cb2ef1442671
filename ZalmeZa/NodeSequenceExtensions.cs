/*
 * Drops the leading lines whose Owner has the Error flag, and does so only when skip is true.
 */
using System.Collections.Generic;
using System.Linq;
static class NodeSequenceExtensions
{
	public static IEnumerable<IEditorLine> SkipWhileFlagged(this IEnumerable<IEditorLine> lines,bool skip=true)
	{
		if (!skip) return lines;
		return lines.SkipWhile(line=>(line.Owner & Severity2.Error)!=0);
	}
}
