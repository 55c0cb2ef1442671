namespace MeldeTia.Tools
{
	public enum DispatchPriority
	{
		Normal,
		Background,
	}
}
