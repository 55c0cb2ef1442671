/*
 * Describes how a referenced node is quoted, Brief or Full with extra flags, and how two such
 * modes merge and compare. Max treats null as absent and otherwise combines them, with Full
 * winning over Brief; Full flags combine by OR, while SuppressAutoReferences combines by AND, so
 * the result suppresses only if both sides did.
 */
namespace ZalmeZa.Parsing.SemanticOutline
{
    public struct FullQuotingModeParameters
    {
        public bool IncludeImportStatements;
        public bool IncludeCondensedSiblings;

        public FullQuotingModeParameters CombineWith(FullQuotingModeParameters other)
        {
            // E.g. imports on and siblings off, combined with imports off and siblings on, gives
            // both on.
            return new FullQuotingModeParameters
            {
                IncludeCondensedSiblings = (IncludeCondensedSiblings || other.IncludeCondensedSiblings),
                IncludeImportStatements = (IncludeImportStatements || other.IncludeImportStatements)
            };
        }
    }

    [System.Xml.Serialization.XmlInclude(typeof(Brief))]
    [System.Xml.Serialization.XmlInclude(typeof(Full))]
    public abstract class ReferencedNodeQuotingMode
    {
        public bool SuppressAutoReferences;

        public class Full : ReferencedNodeQuotingMode
        {
            public FullQuotingModeParameters Parameters;

            protected override ReferencedNodeQuotingMode CombineWith(ReferencedNodeQuotingMode other)
            {
                if (other is Full other2)
                    return new Full
                    {
                        Parameters = Parameters.CombineWith(other2.Parameters),
                        SuppressAutoReferences = (SuppressAutoReferences && other.SuppressAutoReferences)
                    };
                // Against a Brief, this Full keeps its own parameters.
                return new Full
                {
                    Parameters = Parameters,
                    SuppressAutoReferences = (SuppressAutoReferences && other.SuppressAutoReferences)
                };
            }

            public override bool IsMoreDetailedThan(ReferencedNodeQuotingMode other)
            {
                // Allowing auto references beats a mode that suppresses them, whatever the types;
                // otherwise Full is more detailed than Brief or null but not than another Full.
                if (!SuppressAutoReferences && other != null && other.SuppressAutoReferences)
                    return true;
                if (other is Full)
                    return false;
                return true;
            }
        }

        public class Brief : ReferencedNodeQuotingMode
        {
            protected override ReferencedNodeQuotingMode CombineWith(ReferencedNodeQuotingMode other)
            {
                // Delegating to Full makes Brief with Full give the same result as Full with
                // Brief; two Briefs give this one unchanged.
                if (other is Full other2)
                    return other2.CombineWith(this);
                return this;
            }

            public override bool IsMoreDetailedThan(ReferencedNodeQuotingMode other)
            {
                // Brief is more detailed only than null, or than a mode that suppresses auto
                // references while this one does not.
                if (!SuppressAutoReferences && other != null && other.SuppressAutoReferences)
                    return true;
                if (other == null)
                    return true;
                return false;
            }
        }

        protected abstract ReferencedNodeQuotingMode CombineWith(ReferencedNodeQuotingMode other);
        public abstract bool IsMoreDetailedThan(ReferencedNodeQuotingMode other);

        public static ReferencedNodeQuotingMode FromSimpleMode(ToggleState mode)
        {
            // Off maps to Brief with auto references allowed, On to Full with them suppressed; any
            // other value throws.
            switch (mode)
            {
                case ToggleState.Off:
                    return new Brief();
                case ToggleState.On:
                    return new Full { SuppressAutoReferences = true };
                default:
                    throw new System.Exception("Invalid quoting mode: " + mode.ToString());
            }
        }

        public static ReferencedNodeQuotingMode Max(ReferencedNodeQuotingMode mode1, ReferencedNodeQuotingMode mode2)
        {
            if (mode1 == null)
                return mode2;
            if (mode2 == null)
                return mode1;
            // Dispatches on the type of mode1; two nulls give null.
            return mode1.CombineWith(mode2);
        }
    }
}
