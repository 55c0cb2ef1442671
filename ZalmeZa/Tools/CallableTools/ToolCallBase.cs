/*
 * Abstract tool call completed with text and a status; CompleteWithError sends "error: " plus the
 * message with status Failed.
 */
using MeldeTia.Tools;

namespace ZalmeZa.Tools.CallableTools
{
    public abstract class ToolCallBase
    {
		public abstract void CompleteWithText(string content, ToolCompletionStatus status);
		public ToolCompletionStatus? CompletionStatus { get; protected set; }
		public void CompleteWithError(string error) => CompleteWithText("error: " + error, ToolCompletionStatus.Failed);
	}
}
