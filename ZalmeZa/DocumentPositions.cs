/*
 * Declares result contracts for jumping to a document location: a position pairs a document path
 * with source coordinates, a resolver yields another result, and a flagged converter reports
 * whether its result is final.
 */
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Documents;

public static partial class DocumentPositions
{
	/// <summary>
	/// Both values are set once in the constructor and are read-only afterwards.
	/// </summary>
	public class DocumentPosition : IDocumentPosition, IResult
	{
		private readonly DocumentPath m_Document;
		private readonly SourceCoordinates m_Position;
		public DocumentPath Document { get { return m_Document; } }
		public SourceCoordinates Coordinates { get { return m_Position; } }
		public DocumentPosition(DocumentPath doc, SourceCoordinates pos)
		{
			m_Document = doc;
			m_Position = pos;
		}
	}
	public interface IGoToRequest : IDocumentInfo
	{
		SeverityLevel CommandKind { get; }
	}
	public interface IDocumentPosition : IResult
	{
		DocumentPath Document { get; }
		SourceCoordinates Coordinates { get; }
	}
	public interface IRootResolver : IResult
	{
		IResult Resolve();
	}
	public interface IResultWithFlag : IConverter3<IResult>
	{
		bool IsFinal { get; }
	}
}
