using System;

/// <summary>
/// The description of a tool, tool method, parameter or field that ToolRegistry puts into the
/// function schemas.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class GtFlowDescriptionAttribute : Attribute
{
	public readonly string GtFlowDescription;

	public GtFlowDescriptionAttribute(string description)
	{
		GtFlowDescription = description;
	}
}
