/*
 * Captures an undo state, the full text and the outline of a document; XmlIgnore keeps undo state
 * and outline out of XML serialization, so only AllText is stored.
 */
using System.Xml.Serialization;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

namespace ZalmeZa.Editor.Interfaces
{
	public struct StructurallyEditableDocumentCheckpoint
	{
		[XmlIgnore]
		public IUndoStateReference UndoState;
		[XmlIgnore]
		public RootedSemanticOutlineNode[] OldOutline;
		public string AllText;
		
		public StructurallyEditableDocumentCheckpoint(IUndoStateReference undoState, string allText, RootedSemanticOutlineNode[] oldOutline)
		{
			UndoState = undoState;
			AllText = allText;
			OldOutline = oldOutline;
		}
	}
}
