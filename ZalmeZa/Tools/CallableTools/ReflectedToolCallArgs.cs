/*
 * Base for typed tool-call holders that wrap a ToolCallBase and forward completion text and status
 * to it unchanged.
 */
namespace ZalmeZa.Tools.CallableTools
{
    public abstract class ReflectedToolCallArgs<T1> : IToolCallHolder<T1>
    {
		public ToolCallBase CallObject { get; }

		public ReflectedToolCallArgs(ToolCallBase callObject)
		{
			CallObject = callObject;
		}

		public void CompleteWithText(string content, ToolCompletionStatus status) => CallObject.CompleteWithText(content, status);
	}
}
