/*
 * Holds two messages about cached data and, when the source-changed text is present, builds a
 * user-facing sentence saying the cache is out of date because of it.
 */
using MeldeTia.Tools;

public class CacheInvalidation
{
	readonly string _CacheInvalidationMessage;
	readonly string _SourceChangedMessage;

	public CacheInvalidation(string cacheInvalidationMessage, string sourceChangedMessage)
	{
		_CacheInvalidationMessage = cacheInvalidationMessage;
		_SourceChangedMessage = sourceChangedMessage;
	}

	public string GlobalCacheMessage => _CacheInvalidationMessage;

	public string InvalidatedInputText => _SourceChangedMessage;

	/// <summary>
	/// Returns null when InvalidatedInputText fails the IsNullOrEmpty check; otherwise the text is
	/// appended to a fixed prefix.
	/// </summary>
	public string MostImpactfulInvalidatedInputText => InvalidatedInputText.IsNullOrEmpty() ? null : "Cached data is out of date due to " + InvalidatedInputText;
}
