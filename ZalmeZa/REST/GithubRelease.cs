/*
 * Data shapes for GitHub release JSON; field names match the API's snake_case keys so the
 * deserializer can fill them.
 */
namespace ZalmeZa.REST
{
    public class GithubRelease
    {
        public string url;
        public int id;
        public string tag_name;
        public bool draft;
        public bool prerelease;
        public Asset[] assets;

        /// <summary>
        /// A release counts as stable only when it is neither a draft nor a prerelease.
        /// </summary>
        public bool IsStable => !draft && !prerelease;
        public override string ToString()
        {
            return tag_name;
        }

        public class Asset
        {
            public string url;
            public int id;
            public long size;
            public string digest;
            public string name;
            public string browser_download_url;

            public override string ToString()
            {
                return name;
            }
        }
    }
}
