/// <summary>
/// Empty class with only a parameterless constructor and no state.
/// </summary>
public class Placeholder3
{
	public Placeholder3()
	{
	}
}
