/*
 * Tags a persistent scope with how it was obtained, as a class hierarchy XmlSerializer can
 * round-trip through the abstract base. Each subclass reports a fixed Strength, 0 for
 * ImportedScope and DeterministicReference and 1 for the others, and only DeterministicReference
 * carries a path that WithPathTransformation must remap.
 */
namespace ZalmeZa.Parsing.SemanticOutline
{
    [System.Xml.Serialization.XmlInclude(typeof(PromptTag))]
    [System.Xml.Serialization.XmlInclude(typeof(ModelDrivenDiscovery))]
    [System.Xml.Serialization.XmlInclude(typeof(DeterministicReference))]
    [System.Xml.Serialization.XmlInclude(typeof(AICreatedSymbol))]
    [System.Xml.Serialization.XmlInclude(typeof(ImpactAnalysis))]
    [System.Xml.Serialization.XmlInclude(typeof(ActionableReference))]
    [System.Xml.Serialization.XmlInclude(typeof(OffsetBasedRequest))]
    [System.Xml.Serialization.XmlInclude(typeof(ImportedScope))]
    public abstract class PersistentScopeOrigin
    {
        public const int DefaultStrength = 100;

        public abstract int Strength { get; }

        public class PromptTag : PersistentScopeOrigin
        {
            public string Tag;

            public override int Strength { get { return 1; } }
        }

        public class ModelDrivenDiscovery : PersistentScopeOrigin
        {
            public override int Strength { get { return 1; } }
        }

        public class ImpactAnalysis : PersistentScopeOrigin
        {
            public override int Strength { get { return 1; } }
        }

        public class AICreatedSymbol : PersistentScopeOrigin
        {
            public override int Strength { get { return 1; } }
        }

        /// <summary>
        /// Fixes the XML type name, so serialized data keeps this name even if the class is
        /// renamed.
        /// </summary>
        [System.Xml.Serialization.XmlType("Origin.ActionableReference")]
        public class ActionableReference : PersistentScopeOrigin
        {
            public override int Strength { get { return 1; } }
        }

        public class ImportedScope : PersistentScopeOrigin
        {
            public override int Strength { get { return 0; } }
        }

        public class OffsetBasedRequest : PersistentScopeOrigin
        {
            public override int Strength { get { return 1; } }
        }

        public class DeterministicReference : PersistentScopeOrigin
        {
            public override int Strength { get { return 0; } }
            /// <summary>
            /// Read through PersistentScope.MasterDocument.
            /// </summary>
            public ZalmeZa.Documents.DocumentPath PrimaryDocument;
            public int ReferenceDepth;

            public override PersistentScopeOrigin WithPathTransformation(System.Func<ZalmeZa.Documents.DocumentPath, ZalmeZa.Documents.DocumentPath> remapper)
            {
                // The clone keeps ReferenceDepth and any other fields, and the original is left
                // unchanged, so scopes sharing it are not affected.
                var res = (DeterministicReference)MemberwiseClone();
                res.PrimaryDocument = remapper(PrimaryDocument);
                return res;
            }
        }

        /// <summary>
        /// Other origins hold no paths, so the same instance is returned and may be shared between
        /// scopes.
        /// </summary>
        public virtual PersistentScopeOrigin WithPathTransformation(System.Func<ZalmeZa.Documents.DocumentPath, ZalmeZa.Documents.DocumentPath> remapper)
        {
            return this;
        }

        /// <summary>
        /// Shallow copy that keeps the runtime subclass.
        /// </summary>
        public PersistentScopeOrigin Clone()
        {
            return (PersistentScopeOrigin)MemberwiseClone();
        }
    }
}
