/// <summary>
/// Supplies the resource keys that file selectors use by default to find their file-system
/// accessor, path transformer, remembered-directory store and completion provider; each public
/// property returns a fixed private string.
/// </summary>
public static class DefaultProviderKeys
{
	public static string DefaultFSAccessorKey => FSAccessorKey;
	public static string DefaultPathTransformerKey => PathTransformerKey;
	public static string DefaultPersistentDirectoryManagerKey => PersistentDirectoryManagerKey;
	public static string DefaultCompletionProviderKey => CompletionProviderKey;

	static readonly string FSAccessorKey = "com.dravidor.fsaccessor.default";
	static readonly string PathTransformerKey = "com.dravidor.pathtransformer.default";
	static readonly string PersistentDirectoryManagerKey = "com.dravidor.persistdirs.default";
	static readonly string CompletionProviderKey = "com.dravidor.completionprovider.default";
}
