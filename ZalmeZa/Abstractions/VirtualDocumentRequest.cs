/*
 * Models a request for a virtual document as one of two XML-serializable subclasses. A global
 * request names a factory and a path. A project-based request names a project, a kind and an
 * optional item path. Each subclass renders itself as a canonical string that identifies the
 * request.
 */
using System.Linq;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using System.Xml.Serialization;
using ZalmeZa.Documents;

namespace ZalmeZa.Abstractions
{
    /// <summary>
    /// XmlInclude lets XmlSerializer write and read both subclasses wherever a member is typed as
    /// the abstract base.
    /// </summary>
    [XmlInclude(typeof(Global))]
    [XmlInclude(typeof(ProjectBased))]
    public abstract class VirtualDocumentRequest
    {
        public abstract string ToCanonicalString();

        [XmlType("GlobalVirtualDocumentRequest")]
        public class Global : VirtualDocumentRequest
        {
            public string GlobalFactoryID;
            public string Path;
            public Global() { }
            public Global(string factoryID, string path) { GlobalFactoryID = factoryID; Path = path; }

            public override string ToCanonicalString()
            {
                return "global:" + GlobalFactoryID + "://" + Path;
            }
        }

        public class ProjectBased : VirtualDocumentRequest
        {
            public DocumentPath Project;
            public string[] SpecificProjectItem;
            public string Kind;

            public override string ToCanonicalString()
            {
                // For Kind "Properties" and item {"a","b"} this gives
                // project[<Project>]://Properties@a/b. A null or empty item array adds no suffix.
                return string.Format("project[{0}]://{1}", Project, Kind) + (SpecificProjectItem.IsNullOrEmpty() ? "" : "@" + string.Join("/", SpecificProjectItem));
            }

            public ProjectBased() { }
            public ProjectBased(DocumentPath project, string kind) { Project = project; Kind = kind; }

            public static string ProjectOrItemProperties = "Properties";
        }

    }
}
