/*
 * Pairs a release asset with its tag name; ToString shows the asset name followed by the tag in
 * parentheses.
 */
using ZalmeZa.REST;

[Flag]
public struct TaggedAsset
{
    public readonly string TagName;
    public readonly GithubRelease.Asset Asset;

    public TaggedAsset(string tagName, GithubRelease.Asset asset)
    {
        TagName = tagName;
        Asset = asset;
    }

    public override string ToString()
    {
        return string.Format("{0} ({1})", Asset, TagName);
    }
}
