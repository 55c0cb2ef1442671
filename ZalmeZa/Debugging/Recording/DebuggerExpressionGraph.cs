/*
 * Saved form of graph sheets: each named graph holds bands, and each band holds nodes carrying an
 * expression, a grapher ID and raw XML style.
 */
using System.Xml;
using System.Xml.Serialization;

namespace ZalmeZa.Debugging.Recording
{
	public class DebuggerExpressionGraph
	{
		public string Name;
		public DebuggerGraphBand[] Bands;

		public class GraphVariableNode
		{
			public WatchExpressionRequest Expression;
			public string GrapherID;

			[XmlAnyElement]
			public XmlNode Style;
		}

		public class DebuggerGraphBand
		{
			public GraphVariableNode[] Nodes;
		}
	}
}
