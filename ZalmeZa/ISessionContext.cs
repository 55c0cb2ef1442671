/*
 * Immutable bundle of owner, thread id, name, registers, description, memory and an optional
 * label; every field is readonly and set by the constructor, the label defaulting to null.
 */
using System;
using ZalmeZa;
using ZalmeZa.Debugging;

public struct ISessionContext
{
	public readonly IPathSpec Owner;
	public readonly int ThreadId;
	public readonly string Name;
	public readonly IDebuggerLocated Registers;
	public readonly string Description;
	public readonly IActivatable Memory;
	public readonly string Label;
	public ISessionContext(IPathSpec owner, int threadId, string name, IDebuggerLocated registers, string description, IActivatable memory, string label = null) {
		Owner = owner; ThreadId = threadId; Name = name; Registers = registers; Description = description; Memory = memory; Label = label;
	}
}
