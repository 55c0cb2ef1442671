/// <summary>
/// Navigation targets that carry a SeverityLevel, called Location, and a display description. One
/// kind targets a piece of text and the other targets a symbol path.
/// </summary>
public abstract class NavigationAction
{
	public readonly SeverityLevel Location;

	public abstract string Description { get; }

	public NavigationAction(SeverityLevel location)
	{
		Location = location;
	}
}

public class GoToTextAction : NavigationAction
{
	public readonly string Text;

	public override string Description => "Go to '" + Text + "'";

	public GoToTextAction(string text, SeverityLevel location) : base(location)
	{
		Text = text;
	}
}

public class GoToSymbolAction : NavigationAction
{
	public readonly SymbolPath Symbol;

	/// <summary>
	/// Symbol targets always use SeverityLevel.Normal.
	/// </summary>
	public GoToSymbolAction(SymbolPath symbol) : base(SeverityLevel.Normal)
	{
		Symbol = symbol;
	}

	public override string Description => "Go to '" + Symbol.Name + "'";
}
