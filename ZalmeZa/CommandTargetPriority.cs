/// <summary>
/// The order in which command targets that handle the same command are asked.
/// </summary>
public enum CommandTargetPriority
{
	Default,
	Normal,
}
