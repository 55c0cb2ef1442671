/*
 * Pairs tool call requests with holders that the record set's Query returns, keeping non-null
 * results, and passes reply values to holders that are also sinks.
 */
using MeldeTia.Tools;
using ZalmeZa.Tools.CallableTools;
using System.Linq;

public static class ToolCallExtensions
{
	public static IToolCallHolder<T1>[] BindTools<T1>(this IRecordSet<T1> host, FunctionToolCall[] requests)
	{
		if (requests == null)
			return null;

		var cb = requests.Select(r => host?.Query(r));
		if (cb == null)
			return null;

		return cb.WhereNotNullArray();
	}

	public static void ReplyTo<T1>(this IToolCallHolder<T1> cb, T1 arg)
	{
		(cb as IToolCallSink<T1>)?.Handle(arg);
	}
}
