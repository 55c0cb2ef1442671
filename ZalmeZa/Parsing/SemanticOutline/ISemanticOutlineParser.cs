/*
 * Computes a semantic outline for a located source under a cancellation flag; DriverID names the
 * parser.
 */
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Parsing.SemanticOutline
{
	public interface ISemanticOutlineParser
	{
		IReconstructedSemanticOutline ComputeSemanticOutline(LocatedReference source, ICancellationFlag options);
		string DriverID { get; }
	}
}
