using System;

/// <summary>
/// The name segment that ToolRegistry puts before the names of a tool class's functions.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class GptFlowQualifierAttribute : Attribute
{
	public readonly string GptFlowQualifier;

	public GptFlowQualifierAttribute(string qualifier)
	{
		GptFlowQualifier = qualifier;
	}
}
