/*
 * Defines the XML-serializable family of merging strategies; each XmlInclude lets XmlSerializer
 * handle that subclass through the abstract base type. Subclasses differ only in their reference
 * string and, for FallbackDiff, the default numbering.
 */
using System.Xml.Serialization;
namespace ZalmeZa.Parsing.SemanticOutline
{
    [XmlInclude(typeof(Simple))]
    [XmlInclude(typeof(FallbackDiff))]
    [XmlInclude(typeof(InteractiveDiff))]
    [XmlInclude(typeof(AnnotatingSlicer))]
    [XmlInclude(typeof(ProgressiveEditIntegration))]
    public abstract class CodeMergingStrategy
    {
        public class Simple : CodeMergingStrategy
        {
            public bool SeparateFullAndBriefEntities;

            public override string GetMergingStrategyReference() => "Simple";
        }

        public class FallbackDiff : CodeMergingStrategy
        {
            public FallbackDiff() => LineNumberMode = LineNumberOutputMode.Condensed;

            public override string GetMergingStrategyReference() => "FallbackDiff";
        }

        public class InteractiveDiff : CodeMergingStrategy
        {
            public InteractiveDiff()
            {
            }

            public override string GetMergingStrategyReference() => "InteractiveDiff";
        }

        public class AnnotatingSlicer : CodeMergingStrategy
        {
            public override string GetMergingStrategyReference() => "AnnotatingSlicer";
        }

        public class ProgressiveEditIntegration : CodeMergingStrategy
        {
            /// <summary>
            /// This reference string differs from the class name, so code matching on it must use
            /// this value.
            /// </summary>
            public override string GetMergingStrategyReference() => "ProgressiveIntegration";
        }

        /// <summary>
        /// Read by OutlineCache and OutlineSnippetBuilder to choose line numbering; starts as None
        /// unless a subclass constructor sets it.
        /// </summary>
        public LineNumberOutputMode LineNumberMode;
        public abstract string GetMergingStrategyReference();


        public enum LineNumberOutputMode
        {
            None, Original, Condensed
        }
    }
}
