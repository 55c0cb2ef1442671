/// <summary>
/// The base of the text views (the editor document, the output and log views, the hex editor): the command node that their host attaches, and disposal.
/// </summary>
public abstract class TextViewBase : ISystematicHolder
{
	protected TextViewBase()
	{
	}

	/// <summary>
	/// A view that its host gives a command node when it is made.
	/// </summary>
	protected TextViewBase(ICommandSource systematicNode)
	{
		SystematicNode = systematicNode;
	}

	public ICommandSource SystematicNode { get; set; }

	public virtual void Dispose()
	{
	}
}
