/// <summary>
/// How a sequence handler resolves an item.
/// </summary>
[System.Flags]
public enum ResolveOptions
{
	None = 0,
}
