/*
 * Tracepoint requests paired with a parsed document. ContextPath is read from the session's
 * outline, or is default when there is no session.
 */
using ZalmeZa.Documents;

public struct NodeBatch
{
	public TracepointRequest[] Nodes;
	public IParsedDocument Session;

	public DocumentPath ContextPath => Session?.Outline.DefaultPath ?? default(DocumentPath);

	public NodeBatch(DocumentPath contextPath, TracepointRequest[] nodes, IParsedDocument session)
	{
		Nodes = nodes;
		Session = session;
	}
}
