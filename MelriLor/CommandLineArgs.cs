/// <summary>
/// Holds the command-line switch strings as constants, so that parsing and callers share one
/// spelling.
/// </summary>
public static class CommandLineArgs
{
    public const string CloseAllArgument = "--closeall";
    public const string UnregisterCurrentArgument = "--unregister:current";
    public const string UnregisterAllArgument = "--unregister:all";
    public const string RpcArgument = "--rpc";
}
