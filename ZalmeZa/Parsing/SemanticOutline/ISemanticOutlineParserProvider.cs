/*
 * An actionable reference holds a path, location, text and kind, and shows as its text. A
 * reference group is a captioned array of these that is always enabled and shows as its caption.
 */
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

namespace ZalmeZa.Parsing.SemanticOutline
{
	public struct ActionableReference
	{
		public DocumentPath	Path;
		public SourceCoordinates Location;
		public string Text;
		public ActionableReferenceKind Kind;

		public override string ToString()
		{
			return Text;
		}
	}
}

public class ReferenceGroup : IActionableItem
{
	readonly string _caption;
	readonly ActionableReference[] _references;

	public ReferenceGroup(string caption, ActionableReference[] references)
	{
		_references = references;
		_caption = caption;
	}

	public string Caption => _caption;
	public ActionableReference[] References => _references;

	public bool IsEnabled => true;

	public override string ToString()
	{
		return Caption;
	}
}
