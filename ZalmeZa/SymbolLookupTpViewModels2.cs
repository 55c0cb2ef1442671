/// <summary>
/// Provides a base type for lookup outcomes and one outcome carrying a flag store. It also defines
/// a wrapper around a connector request and an anchor pairing a named reference with an offset.
/// </summary>
public abstract class LookupOutcome
{
	protected LookupOutcome()
	{
	}
}

public class FlagStoreOutcome : LookupOutcome
{
	public readonly IDocumentCollection3 Store;

	public FlagStoreOutcome(IDocumentCollection3 store)
	{
		Store = store;
	}
}

public class LookupRequestWrapper
{
	public readonly IConnector Request;

	public LookupRequestWrapper(IConnector request)
	{
		Request = request;
	}
}

public struct SourceAnchor
{
	public LocatedReference Anchor;
	public int Offset;

	public SourceAnchor(string name, int offset)
	{
		Anchor = new LocatedReference(name, -1);
		Offset = offset;
	}
}
