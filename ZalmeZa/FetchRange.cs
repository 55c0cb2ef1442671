/// <summary>
/// A range of instructions to fetch: where to start, how many, and in which direction from the start.
/// </summary>
public struct FetchRange
{
	public readonly MemoryLocationRequest Request;
	public readonly int Count;
	public readonly FetchDirection Order;

	public FetchRange(MemoryLocationRequest request, int count, FetchDirection order)
	{
		Request = request;
		Count = count;
		Order = order;
	}
}
