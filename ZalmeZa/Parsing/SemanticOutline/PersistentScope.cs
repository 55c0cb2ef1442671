/*
 * Records one scope kept across steps: a file, an optional node within it, how it is quoted, the
 * steps where it was added and edited, and its origin; a node that is not valid means the whole
 * file.
 */
namespace ZalmeZa.Parsing.SemanticOutline
{
    public struct PersistentScope
    {
        public ZalmeZa.Documents.DocumentPath FilePath;
        public ReferencedNodeQuotingMode Mode;
        public VisitableNodeReference Node;
        public int AddedAtStep;
        public int EditedAtStep;
        public PersistentScopeOrigin Origin; // may be null
        public bool IsReadOnly;

        public PersistentScopeKey ComputeKey()
        {
            return new PersistentScopeKey(FilePath, Node);
        }

        public bool IsEntireFile => !(Node.IsValid);

        public bool IsValid => FilePath.IsValid;

        /// <summary>
        /// Starts with no origin, EditedAtStep 0 and writable; Origin is set afterwards, as
        /// PersistentScopeKey.ToPersistentScope does.
        /// </summary>
        public PersistentScope(ZalmeZa.Documents.DocumentPath filePath, int addedAtStep, VisitableNodeReference visitableNode, ReferencedNodeQuotingMode mode)
        {
            Origin = null;
            FilePath = filePath;
            AddedAtStep = addedAtStep;
            EditedAtStep = 0;
            Node = visitableNode;
            Mode = mode;
            IsReadOnly = false;
        }

        public override string ToString()
        {
            if (!Node.IsValid)
                return FilePath.FileName;
            return Node.ToString();
        }

        /// <summary>
        /// Works on a struct copy, remapping only FilePath and Origin; Origin's override moves a
        /// DeterministicReference's primary document too.
        /// </summary>
        public PersistentScope WithPathTransformation(System.Func<ZalmeZa.Documents.DocumentPath, ZalmeZa.Documents.DocumentPath> remapper)
        {
            var res = this;
            res.FilePath = remapper(FilePath);
            res.Origin = Origin?.WithPathTransformation(remapper);
            return res;
        }

        /// <summary>
        /// Default path unless Origin is a DeterministicReference.
        /// </summary>
        public ZalmeZa.Documents.DocumentPath MasterDocument => ((this.Origin as PersistentScopeOrigin.DeterministicReference)?.PrimaryDocument) ?? default;
    }
}
