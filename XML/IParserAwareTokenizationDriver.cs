/// <summary>
/// A driver that can colour and outline its language when it stands embedded in another one.
/// </summary>
public interface IParserAwareTokenizationDriver
{
	IEmbeddedHighlighter CreateEmbeddedHighlighter(LookupRequestWrapper context);
}
