/*
 * Holds one display line's data: its message text and severity, plus an optional owner, pending
 * message, build scope and command, with an index that defaults to -1. ToString marks records
 * whose message or scope has not completed.
 */
using ZalmeZa.Commands;

public struct LineRecord
{
	public MessageSpan Content;
	public IAttachableMessage Pending;
	public BuildScope Scope;
	public int Index;
	public IProjectScope Owner;
	public CommandLineAction Command;

	public LineRecord(MessageSpan content, IProjectScope owner = null, IAttachableMessage pending = null, BuildScope scope = null, CommandLineAction command = null, int index = -1)
	{
		Content = content;
		Owner = owner;
		Command = command;
		Pending = pending;
		Scope = scope;
		Index = index;
	}

	public override string ToString()
	{
		string prefix = "";
		if (Pending?.IsCompleted == false)
			prefix += "[PENDING MSG] ";
		if (Scope?.IsCompleted == false)
			prefix += "[PENDING SCOPE] ";
		return prefix + Content.ToString();
	}
}
