/// <summary>
/// Describes a link offered after a build, identified by Id and carrying a text, an icon and an
/// action. With the Added flag the link applies only after success. Otherwise, with Removed it
/// applies only after failure; without either flag it always applies.
/// </summary>
public class PostBuildLink
{
    public readonly string Id;
    public string Text
    {
        get { return _Text; }
    }
    public ZalmeZa.Building.PostBuildLinkIcon Icon
    {
        get { return _Icon; }
    }
    public readonly System.Action Callback;
    public readonly ChangeKind Flags;
    private readonly string _Text;
    private readonly ZalmeZa.Building.PostBuildLinkIcon _Icon;

    public PostBuildLink(string href, string text, ZalmeZa.Building.PostBuildLinkIcon icon, System.Action externalAction, ChangeKind flags = ChangeKind.None)
    {
        Id = href;
        _Text = text;
        _Icon = icon;
        Callback = externalAction;
        Flags = flags;
    }

    public bool ShouldRun(bool succeeded)
    {
        if ((Flags & ChangeKind.Added) != 0)
            return succeeded;
        return (Flags & ChangeKind.Removed) == 0 || !succeeded;
    }
}
