/*
 * Names where a breakpoint goes: either a document path plus source coordinates, or a raw address,
 * each held in readonly fields set only by the constructor.
 */
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

public abstract class BreakpointTarget
{
	protected BreakpointTarget() { }

	public class SourceTarget : BreakpointTarget {
		public readonly DocumentPath Document;
		public readonly SourceCoordinates Coordinates;
		public SourceTarget(DocumentPath document, SourceCoordinates coordinates) {
			Document = document;
			Coordinates = coordinates;
		} }
	public class AddressTarget : BreakpointTarget {
		public readonly ulong Address;
		public AddressTarget(ulong address) { Address = address; } }
}
