/*
 * Outcome of a callable tool run; Succeeded is the default zero value.
 */
namespace ZalmeZa.Tools.CallableTools
{
	public enum ToolCompletionStatus
	{
		Succeeded, Failed
	}
}
