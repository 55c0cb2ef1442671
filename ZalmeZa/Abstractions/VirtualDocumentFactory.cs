/*
 * Defines a serializable summary with a provider ID and details file, and a reference pairing a
 * provider ID with an optional summary.
 */
using System.Xml.Serialization;
using MeldeTia;

namespace ZalmeZa.Abstractions
{
    public class TutorialSummary
    {
        public string ProviderID;
        public string DetailsFile;
    }
}

public struct TutorialReference
{
    public string ProviderId;
    public ZalmeZa.Abstractions.TutorialSummary Summary;
    public TutorialReference(string s) { Summary = null; ProviderId = s; }
}
