/*
 * Reads GitHub REST data through WebClients built by a caller-supplied factory, each tagged with a
 * User-Agent header. Release lists pass through a JSON file cache that is reused for seven days
 * after its last write; tag lists and raw text are fetched fresh on every call. All cache reads
 * and writes on one instance run under one lock, so concurrent callers never interleave on a cache
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using MeldeTia.Tools;
using ZalmeZa.FileFormats;
using ZalmeZa.REST;

public class GithubClient
{
    private readonly Func<WebClient> m_ClientFactory;
    private readonly ILogger2 m_Logger;
    private readonly TimeSpan m_CacheLifetime = TimeSpan.FromDays(7);
    private object m_Lock = new object();

    public GithubClient(Func<WebClient> clientFactory, ILogger2 logger = null)
    {
        m_ClientFactory = clientFactory;
        m_Logger = logger;
    }

    /// <summary>
    /// Throws when there is no factory or it returns null; every request gets a new client.
    /// </summary>
    private WebClient CreateClient()
    {
        var client = m_ClientFactory?.Invoke();
        if (client == null)
            throw new Exception("Failed to create a WebClient");
        client.Headers.Add(HttpRequestHeader.UserAgent, "Dravidor.GithubClient");
        return client;
    }

    public GithubRelease[] GetReleases(string repository, string cacheFile)
    {
        string url = "https://api.github.com/repos/" + repository + "/releases";
        return DownloadCached<GithubRelease[]>(url, cacheFile);
    }

    private T DownloadCached<T>(string url, string cacheFile)
    {
        lock (m_Lock)
        {
            if (cacheFile != null)
            {
                try
                {
                    // A cache read or parse failure is only logged as a warning, and the code then
                    // downloads as if no cache existed.
                    if (File.Exists(cacheFile) && DateTime.Now - File.GetLastWriteTime(cacheFile) < m_CacheLifetime)
                        return JsonSerializer.Deserialize<T>(JsonReader.Parse(File.ReadAllText(cacheFile)), false);
                }
                catch (Exception ex)
                {
                    m_Logger?.ReportError(ex, "failed to load cached " + cacheFile, LineFlags.Warning);
                }
            }

            string text = CreateClient().DownloadString(url);
            // Parsing happens before the cache write, so text that throws during deserialization
            // is never stored; the raw response text, not a reserialized copy, is what gets
            // cached.
            T result = JsonSerializer.Deserialize<T>(JsonReader.Parse(text), false);
            if (cacheFile != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                File.WriteAllText(cacheFile, text);
            }
            return result;
        }
    }

    public string[] GetTags(string repository)
    {
        var tags = JsonReader.Parse(CreateClient().DownloadString("https://api.github.com/repos/" + repository + "/tags?per_page=100")) as JSONObject.List ?? throw new Exception("Failed to parse JSON");
        return tags.Contents.OfType<JSONObject.Dictionary>()
            .Select(t => (t.TryLookupValue("name") as JSONObject.String)?.Value)
            .WhereNotNullArray()
            .PrependSlow("master")
            .ToArray();
    }

    public string DownloadText(string url)
    {
        return CreateClient().DownloadString(url);
    }

    public static string GetRepositoryUrl(string repository)
    {
        return "https://github.com/" + repository;
    }
}
