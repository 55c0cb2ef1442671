/*
 * Merges incoming named snippets of source text into existing snippets and turns the result into
 * text edits. ImportSnippets first folds same-named incoming snippets together, may split a single
 * flat snippet into per-file sections, and pairs each snippet with an existing one by name. When
 * the existing snippet has a parser, both sides are parsed into outlines and node matchers pair
 * incoming nodes with existing planned quotes, yielding replace or insert operations; otherwise
 * the whole file is replaced. All operations share one list. Every edit is built before the first
 * is applied, and the scopes collected during building are restored only after all edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using System.Text;

public class OutlineMerger
{
    /// <summary>
    /// Drops every character that is not a letter, digit, '.', '-' or '_', so "// Foo.cs" and
    /// "Foo.cs" both become "Foo.cs", and "void F(int x)" becomes "voidFintx".
    /// </summary>
    public static string SanitizeName(string key)
    {
        var sb = new StringBuilder();
        // Start marks the beginning of the pending run of kept characters; each dropped character
        // flushes that run and moves start past itself.
        int start = 0;
        for (int i = 0; i < key.Length; i++)
        {
            var ch = key[i];
            if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != '_')
            {
                sb.Append(key, start, i - start);
                start = i + 1;
            }
        }

        // Flushes the trailing run of kept characters, which no dropped character has closed.
        if (start < key.Length)
            sb.Append(key, start, key.Length - start);

        return sb.ToString();
    }

    /// <summary>
    /// Snippets already present, used as match targets by name; the constructor rejects null for
    /// this, but not for the persistence provider.
    /// </summary>
    private readonly Snippet[] _ExistingSnippets;
    private readonly IEditingParamsProvider _Persistence;

    public OutlineMerger(Snippet[] outgoingSnippets, IEditingParamsProvider persistence)
    {
        _ExistingSnippets = outgoingSnippets ?? throw new ArgumentNullException(nameof(outgoingSnippets));
        _Persistence = persistence;
    }

    /// <summary>
    /// Folds snippets whose names share a key (the name up to the first '(', trimmed) into the
    /// first such snippet, appending later lines in order. "Foo(a)" and "Foo (b)" both key to
    /// "Foo". A null name keys to "".
    /// </summary>
    static Snippet[] MergeSnippets(Snippet[] incomingSnippets)
    {
        var newSnippets = new Snippet[incomingSnippets.Length];
        var newIndex = new Dictionary<string, int>();
        int newIndexCounter = 0;
        for (int i = 0; i < incomingSnippets.Length; i++)
        {
            var newSnippet = incomingSnippets[i];
            var key = newSnippet.Name ?? "";
            int idx = key.IndexOf('(');
            if (idx != -1)
                key = key.Substring(0, idx);
            key = key.Trim();

            if (newIndex.TryGetValue(key, out var prevIndex))
            {
                // The updated snippet is written back into its slot, so the appended lines are
                // kept in the array.
                var snippet = newSnippets[prevIndex];
                snippet.Lines = snippet.Lines.Concat(newSnippet.Lines).ToArray();
                newSnippets[prevIndex] = snippet;
            }
            else
            {
                newIndex.Add(key, newIndexCounter);
                newSnippets[newIndexCounter] = newSnippet;
                newIndexCounter++;
            }
        }
        // The array was sized for the case where every key is distinct; resizing removes the
        // unused tail slots.
        System.Array.Resize(ref newSnippets, newIndexCounter);
        return newSnippets;
    }

    /// <summary>
    /// Each incoming snippet is reported through feedback.Replace when it cannot be matched or
    /// merged. Operations from every other snippet still go ahead.
    /// </summary>
    public void ImportSnippets(int promptID, Snippet[] incomingSnippets, ISemanticPatcher feedback)
    {

        incomingSnippets = MergeSnippets(incomingSnippets);

        // Only existing snippets whose Source is null or cached are eligible targets, and a null
        // name is keyed as "???".
        var overridden =
            _ExistingSnippets.Where(n => n.Source?.IsCached ?? true).ToOverridingDictionary(n => n.Name ?? "???", default(IEqualityComparer<string>));

        List<PatchOperation> patchingItems = new List<PatchOperation>();

        // A lone incoming snippet facing several candidate files may contain several files' text
        // in a row, so it is split at lines naming those files. If no section is found, the
        // original is kept.
        if (incomingSnippets.Length is 1 && overridden.Count > 1)
        {
            var replacementSnippets = TryMatchFlatSnippetsToStructuredOutlines(incomingSnippets[0], overridden);
            if (replacementSnippets != null)
                incomingSnippets = replacementSnippets;
        }

        foreach (var incomingSnippet in incomingSnippets)
        {
            var matchingSnippet = overridden.GetOrDefault(incomingSnippet.Name ?? "");
            // A Lines value of null marks the default result of a failed name lookup.
            if (matchingSnippet.Lines == null)
            {
                // With exactly one snippet on each side, the two are paired even when their names
                // differ.
                if (incomingSnippets.Length is 1 && _ExistingSnippets.Length is 1)
                    matchingSnippet = _ExistingSnippets[0];
                else
                {
                    feedback.Replace(incomingSnippet, "Could not match '"+incomingSnippet.Name + "' to any existing files");
                    continue;
                }
            }

            // Outline-level merging needs both the parsed nodes and the parser of the existing
            // source. Without them the whole file is replaced instead.
            if (matchingSnippet.Source?.Owner is ParserBinding source && source.Nodes != null && source.Parser != null)
            {
                try
                {
                    // The incoming lines are joined with "\n" before parsing, so line numbers in
                    // the resulting outline index straight into incomingSnippet.Lines.
                    var incomingSemanticOutline = source.Parser.ComputeSemanticOutline(new LocatedReference
                        (string.Join("\n", incomingSnippet.Lines), -1), null);

                    var incomingKey = new OutlinedSnippet(incomingSnippet, WrappedSemanticOutline.Wrap(incomingSemanticOutline));
                    var existingKey = new FlatNodeMatcher(matchingSnippet.Source, source.Nodes);

                    Dictionary<RootedSemanticOutlineNode, MatchedNode[]> matchedNodes = null;
                    RecursiveNodeMatcher lazyRanges = null;
                    // This value is passed to each FindCandidates call. The flat matcher fixes its
                    // key length on its first lookup, which happens in the loop below.
                    int maxNodeDepth = OutlineDiffer.FindNameShift(incomingKey.Outline.TopLevelNodes.AllNodes);
                    // Before the merge, top-level incoming nodes with no top-level match are
                    // searched for throughout the existing tree. Only a unique hit is kept, and it
                    // is used later as a fallback at top level only.
                    foreach (var incomingNode in incomingKey.Outline.TopLevelNodes.AllNodes)
                    {
                        if ((incomingNode.Flags & SemanticOutlineNodeFlags.IgnoreOnImport) == 0)
                        {
                            if (existingKey.FindCandidates(incomingNode, maxNodeDepth).IsNullOrEmpty())
                            {
                                // The recursive matcher walks the whole existing tree, so it is
                                // built at most once per snippet and only if some node needs it.
                                if (lazyRanges == null)
                                    lazyRanges = new RecursiveNodeMatcher(matchingSnippet.Source, source.Nodes, true);
                                var matches = lazyRanges.FindCandidates(incomingNode, maxNodeDepth);
                                if (matches != null && matches.Length == 1)
                                {
                                    if (matchedNodes == null)
                                        matchedNodes = new Dictionary<RootedSemanticOutlineNode, MatchedNode[]>();
                                    matchedNodes[incomingNode] = matches;
                                }
                            }
                            
                        }
                    }
                    
                    // Operations added to patchingItems before an exception in this call stay in
                    // the list, even though the snippet is then reported as failed.
                    MergeSnippetsUsingParsedSemanticOutlines(incomingKey, incomingKey.Outline.TopLevelNodes, existingKey, patchingItems, matchedNodes);
                }
                catch (Exception ex)
                {
                    feedback.Replace(incomingSnippet, ex.Message);
                }
            }
            else
            {
                // This is outside the try. When the source has no valid path, the constructor's
                // ArgumentException leaves ImportSnippets before any edit is applied.
                patchingItems.Add(new PatchOperation.ReplaceFileOperation(matchingSnippet.Source?.SourcePath ?? default(DocumentPath), incomingSnippet.Lines));
            }
        }

        var newScopes = new List<PersistentScope>();
        // ToArray builds and validates every edit before the first Apply. A throw while building
        // therefore applies nothing, but it still leaves newScopes unrestored.
        foreach (var item in patchingItems.Select(w => w.CreateEdit(_Persistence, promptID, newScopes).ThrowIfInvalid()).ToArray())
        {
            feedback.Apply(item);
        }

        // InsertNodesOperation filled newScopes while building its edits; the scopes are restored
        // only after all edits have been applied.
        foreach(var s in newScopes)
            feedback.Restore(s);
    }

    /// <summary>
    /// Splits one flat snippet into sections, each headed by a line whose sanitized form equals the
    /// sanitized name of an existing snippet, ignoring case. The header line is dropped, and a
    /// header with no lines after it yields no section. For example, lines "// A.cs", "x", "//
    /// B.cs", "y" with existing snippets "A.cs" and "B.cs" give A.cs with "x" and B.cs with "y".
    /// </summary>
    Snippet[] TryMatchFlatSnippetsToStructuredOutlines(Snippet incomingSnippet, Dictionary<string, Snippet> overridden)
    {
        // Names whose sanitized forms collide are removed entirely, so an ambiguous header never
        // starts a section.
        var existingByNormalizedSignature = overridden.GroupBy(n => SanitizeName(n.Key)).ToArray().Where(n => n.Count() == 1).ToOverridingDictionary(n => n.Key, StringComparer.OrdinalIgnoreCase);
        var result = new List<Snippet>();
        
        Snippet currentSnippet = default;
        List<string> currentLines = new List<string>();
        foreach(var line in incomingSnippet.Lines)
        {
            var normalizedKey = SanitizeName(line);
            if(existingByNormalizedSignature.TryGetValue(normalizedKey, out var possibleReplacements))
            {
                if(currentLines.Count > 0)
                {
                    currentSnippet.Lines = currentLines.ToArray();
                    result.Add(currentSnippet);
                }

                currentSnippet = possibleReplacements.First().Value;
                // The existing snippet's content is discarded; it is only used as a template for
                // name and source, and its lines are filled from the section that follows.
                currentSnippet.Lines = null;
                currentLines.Clear();
            }
            else
                currentLines.Add(line);
        }

        if(currentLines.Count > 0 && currentSnippet.Name != null)
        {
            currentSnippet.Lines = currentLines.ToArray();
            result.Add(currentSnippet);
        }

        if (result.Count > 0)
            return result.ToArray();
        return null;
    }

    /// <summary>
    /// Walks incoming nodes in order. Consecutive nodes with no existing counterpart form a run,
    /// and each run becomes an insertion anchored on a neighbouring matched node. Matched nodes are
    /// replaced whole, recursed into, or just used as anchors, depending on how they were quoted.
    /// </summary>
    void MergeSnippetsUsingParsedSemanticOutlines(OutlinedSnippet snippet, RootedOutlineNodeCollection incomingNodeSet, NodeMatcher destinationKey, List<PatchOperation> workItems, Dictionary<RootedSemanticOutlineNode, MatchedNode[]> matchedExistingNodes)
    {
        var runOfUnchangedNodes = new List<RootedSemanticOutlineNode>();
        // Despite its name, this holds the last matched incoming node. The insert operation uses
        // it as Reference to decide which incoming lines to slice.
        RootedSemanticOutlineNode existingNodeAfterWhichToInsert = null;
        var existingNodeSizeLimit = OutlineDiffer.FindNameShift(incomingNodeSet.AllNodes);
        // A default MatchedNode has a null Document, which the checks below read as "no node
        // matched yet".
        MatchedNode lastMatchingExistingNode = default;
        foreach (var incomingNode in incomingNodeSet.AllNodes)
        {
            if ((incomingNode.Flags & SemanticOutlineNodeFlags.IgnoreOnImport) != 0)
                continue;


            var candidateNodes = destinationKey.FindCandidates(incomingNode, existingNodeSizeLimit);
            if (candidateNodes.IsNullOrEmpty())
            {
                // The precomputed unique matches from the recursive pre-pass are passed only at
                // top level; the recursive call below passes null.
                if (matchedExistingNodes != null)
                    candidateNodes = matchedExistingNodes.GetOrDefault(incomingNode);
            }

            if (candidateNodes.IsNullOrEmpty())
            {
                runOfUnchangedNodes.Add(incomingNode);
            }
            else
            {
                // A run following an earlier match is inserted after that existing node. Its text
                // spans from the line after the previous matched incoming node to the end of the
                // run.
                if (runOfUnchangedNodes.Count > 0 && lastMatchingExistingNode.Document != null)
                {
                    workItems.Add(new PatchOperation.InsertNodesOperation(snippet, runOfUnchangedNodes.ToArray(), lastMatchingExistingNode, existingNodeAfterWhichToInsert, true));
                    runOfUnchangedNodes.Clear();
                }

                // Only the first candidate anchors the run. Ambiguity is rejected below only for
                // the Whole and Expanded cases.
                var scope = lastMatchingExistingNode = candidateNodes[0];
                existingNodeAfterWhichToInsert = incomingNode;

                // Reached only when no earlier match exists, because the block above has already
                // flushed the run otherwise. Such a leading run is inserted before the current
                // existing node, and its text ends where the current incoming node begins.
                if (runOfUnchangedNodes.Count > 0)
                {
                    workItems.Add(new PatchOperation.InsertNodesOperation(snippet, runOfUnchangedNodes.ToArray(), lastMatchingExistingNode, existingNodeAfterWhichToInsert, false));
                    runOfUnchangedNodes.Clear();
                }

                // Nodes quoted whole are replaced whole, and only when the match is unique.
                if (scope.Candidate.Detail == QuoteDetail.Whole)
                {
                    if (candidateNodes.Length != 1)
                        throw new OutlineException($"Could not merge {incomingNode.Name}. Found multiple nodes with the same name.");

                    workItems.Add(new PatchOperation.ReplaceNodeOperation(snippet, incomingNode, scope));
                }
                else if (scope.Candidate.Detail == QuoteDetail.Expanded && incomingNode.ChildNodes.HasNodes)
                {
                    //Too complicated to separately replace both the container node and its direct children.
                    //In this case, we will make a recursive call to MergeSnippetsUsingParsedSemanticOutlines() and continue searching within direct children.
                    //Every child will generate a separate work item.
                    if (candidateNodes.Length != 1)
                        throw new OutlineException($"Could not merge {incomingNode.Name}. Found multiple nodes with the same name.");
                    // The child matcher's candidates are the planned children of the existing
                    // container. If none of them match, its fallback replaces the whole container
                    // with the incoming node.
                    var matchingChildren = new ReplacementNodeMatcher(incomingNode, scope);
                    MergeSnippetsUsingParsedSemanticOutlines(snippet, incomingNode.ChildNodes, matchingChildren, workItems, null);
                }
            }
        }   //endforeach(incomingNode)

        // Nodes left over after the last match are inserted after it. If nothing matched at this
        // level, the matcher's own fallback decides what to do.
        if (runOfUnchangedNodes.Count > 0)
        {
            if (lastMatchingExistingNode.Document != null)
                workItems.Add(new PatchOperation.InsertNodesOperation(snippet, runOfUnchangedNodes.ToArray(), lastMatchingExistingNode, existingNodeAfterWhichToInsert, true));
            else
            {
                //Could not find a matching existing node.
                var unmatchedWorkItem = destinationKey.BuildFallbackOperation(snippet, runOfUnchangedNodes.ToArray(), true);
                if (unmatchedWorkItem != null)
                    workItems.Add(unmatchedWorkItem);
            }
        }
    }

    /// <summary>
    /// Pairs a planned quote of an existing node with the parse request for the document it came
    /// from.
    /// </summary>
    private struct MatchedNode
    {
        public PlannedQuote Candidate;
        public ParseRequest Document;

        public override string ToString() => Candidate.ToString();
    }

    /// <summary>
    /// Subclass constructors register candidates through AddCandidate. The first FindCandidates
    /// call freezes them into a lookup keyed by disambiguated name, and any registration after that
    /// throws. BuildFallbackOperation decides where unmatched nodes go.
    /// </summary>
    private abstract class NodeMatcher
    {
        Dictionary<string, MatchedNode[]> _Cache;
        Dictionary<string, MatchedNode[]> _ChildMatchCache;
        /// <summary>
        /// This length is fixed on the first lookup as the larger of the caller's value and the one
        /// computed over the candidates. Later calls cannot change it.
        /// </summary>
        int _RootNameLength;
        int _ChildNameLength;

        List<MatchedNode> _EvenUnsafeCandidates = new List<MatchedNode>();


        protected abstract PatchOperation CreateOperation(OutlinedSnippet incomingSnippetKey, RootedSemanticOutlineNode[] runOfSimilarNodes, bool insertAfter);

        public MatchedNode[] FindCandidates(RootedSemanticOutlineNode incomingNode, int existingTreeLimitDepth)
        {
            if(_Cache == null)
            {
                _RootNameLength = Math.Max(existingTreeLimitDepth,
                    OutlineDiffer.FindNameShift(_EvenUnsafeCandidates.Select(n => n.Candidate.Node)));
                
                _Cache = _EvenUnsafeCandidates.GroupBy(n => ComputeKey(n))
                    .ToDictionary(n => n.Key, n => n.ToArray());
            }

            // A null key skips the direct lookup and leaves only the child-based match.
            string key = NodeNameExtensions.WithDisambiguation(incomingNode.Name, _RootNameLength);
            MatchedNode[] candidates = null;
            if (key != null)
                candidates = _Cache.GetOrDefault(key);
            //Try matching based on children
            if(candidates == null && (incomingNode.Flags & SemanticOutlineNodeFlags.MatchUsingChildrenIDs) != 0)
            {
                if (_ChildMatchCache == null)
                {
                    // Each child of a flagged existing parent becomes a (parent, child) pair keyed
                    // by the child's name. Parents sharing a child name end up in the same group.
                    var pairs = _EvenUnsafeCandidates
                        .Where(n => (n.Candidate.Node.Flags & SemanticOutlineNodeFlags.MatchUsingChildrenIDs) != 0)
                        .SelectMany(n => n.Candidate.Node.ChildNodes.AllNodes.Select(ch => new ParentChildPair<MatchedNode, RootedSemanticOutlineNode>(n, ch)))
                        .ToArray();
                    _ChildNameLength = OutlineDiffer.FindNameShift(pairs.Select(p => p.ChildKey));
                    _ChildMatchCache = pairs
                        .GroupBy(n => ComputeKey(n))
                        .ToOverridingDictionary(n => n.Key, n => n.Select(ch => ch.ParentKey).ToArray(), default(IEqualityComparer<string>));
                }
                // Counts, for each existing parent, how many of the incoming node's children it
                // shares by key. With incoming children a, b and c, parent P holding a and b, and
                // Q holding c, P scores 2 and Q scores 1. A parent with two children of the same
                // key scores twice for that key.
                var hits = new Dictionary<MatchedNode, int>();
                foreach(var child in incomingNode.ChildNodes.AllNodes)
                {
                    if(_ChildMatchCache.TryGetValue(NodeNameExtensions.WithDisambiguation(child.Name, _ChildNameLength), out var matchingParents))
                    {
                        foreach(var p in matchingParents)
                        {
                            hits.TryGetValue(p, out var prev);
                            hits[p] = prev + 1;
                        }
                    }
                    
                }

                if(hits.Count > 0)
                {
                    // Ties in child-name hits go to whichever parent MaxBy picks; only
                    // one candidate is returned.
                    var r = EnumerableExtensions.MaxBy(hits, n => n.Value).Key;
                    candidates = new[] { r };
                }
            }

            return candidates;

        }

        /// <summary>
        /// Ignored nodes are never registered, so they can never be returned as candidates or used
        /// as fallback anchors.
        /// </summary>
        protected void AddCandidate(MatchedNode candidate)
        {
            if (_Cache != null)
                throw new Exception("Cannot add new nodes after the lookup dictionary has been already computed");

            if ((candidate.Candidate.Node.Flags & SemanticOutlineNodeFlags.IgnoreOnImport) != 0)
                return;

            _EvenUnsafeCandidates.Add(candidate);
        }

        string ComputeKey(MatchedNode node) => NodeNameExtensions.WithDisambiguation(node.Candidate.Node.Name, _RootNameLength);
        string ComputeKey(ParentChildPair<MatchedNode, RootedSemanticOutlineNode> node) => NodeNameExtensions.WithDisambiguation(node.ChildKey.Name, _ChildNameLength);

        /// <summary>
        /// With no candidates at all, the subclass decides. Otherwise candidates are grouped by
        /// their document's Description, and the first group is used unless several exist and one
        /// is named like the incoming snippet. An insert after goes after that group's last
        /// candidate, and an insert before goes before its first. Reference is null, so the whole
        /// run's text is taken.
        /// </summary>
        public PatchOperation BuildFallbackOperation(OutlinedSnippet incomingSnippetKey, RootedSemanticOutlineNode[] runOfSimilarNodes, bool insertAfter)
        {
            if (_EvenUnsafeCandidates.Count == 0)
                return CreateOperation(incomingSnippetKey, runOfSimilarNodes, insertAfter);

            var groups = _EvenUnsafeCandidates.GroupBy(n => n.Document.Description).ToArray();
            var bestGroup = groups[0];
            if(groups.Length > 1)
            {
                var foundGroup = groups.FirstOrDefault(n => n.Key == incomingSnippetKey.Snippet.Name);
                if(foundGroup != null)
                    bestGroup = foundGroup;
            }
            if (insertAfter)
                return new PatchOperation.InsertNodesOperation(incomingSnippetKey, runOfSimilarNodes, bestGroup.Last(), null, true);

            return new PatchOperation.InsertNodesOperation(incomingSnippetKey, runOfSimilarNodes, bestGroup.First(), null, false);
        }
    }

    /// <summary>
    /// Registers every descendant of the existing tree as a candidate. It is used only for lookups
    /// in the pre-pass and cannot place unmatched nodes.
    /// </summary>
    private class RecursiveNodeMatcher : NodeMatcher
    {
        private readonly bool _Recursive;

        public RecursiveNodeMatcher(ParseRequest document, PlannedQuote[] nodes, bool recursive = true)
        {
            _Recursive = recursive;
            foreach (var n in nodes)
                AddRecursively(document, n);
        }

        protected override PatchOperation CreateOperation(OutlinedSnippet incomingSnippetKey, RootedSemanticOutlineNode[] runOfSimilarNodes, bool insertAfter)
            => throw new NotSupportedException("Recursive node lookup cannot be used to place unmatched entities");

        /// <summary>
        /// Adds a node and then its descendants. Nodes quoted whole with no planned children are
        /// expanded from their parsed child nodes, all treated as whole; nodes flagged
        /// DoNotRecurse contribute only themselves.
        /// </summary>
        private void AddRecursively(ParseRequest document, PlannedQuote quote)
        {
            AddCandidate(new MatchedNode { Document = document, Candidate = quote });
            if ((quote.Node.Flags & SemanticOutlineNodeFlags.DoNotRecurse) == 0)
            {
                if (quote.Children == null && quote.Detail == QuoteDetail.Whole && _Recursive)
                {
                    foreach (var child in quote.Node.ChildNodes.AllNodes)
                        AddRecursively(document, new PlannedQuote(child, QuoteDetail.Whole, null));
                    return;
                }

                // EnsureNotNull lets a quote with null Children that is not expanded above
                // contribute only itself.
                foreach (var child in quote.Children.EnsureNotNull())
                    AddRecursively(document, child);
            }
        }
    }

    /// <summary>
    /// Registers only the top-level planned quotes. When none exist, unmatched nodes fall back to
    /// replacing the whole document with the incoming lines.
    /// </summary>
    private class FlatNodeMatcher : NodeMatcher
    {
        private readonly ParseRequest _Document;

        public FlatNodeMatcher(ParseRequest document, PlannedQuote[] nodes)
        {
            foreach (var n in nodes)
                AddCandidate(new MatchedNode { Document = document, Candidate = n });
            _Document = document;
        }


        protected override PatchOperation CreateOperation(OutlinedSnippet incomingSnippetKey, RootedSemanticOutlineNode[] runOfSimilarNodes, bool insertAfter)
            => new PatchOperation.ReplaceFileOperation(_Document.SourcePath, incomingSnippetKey.Snippet.Lines);
    }

    /// <summary>
    /// Matches within one expanded existing container. Its fallback replaces the container with the
    /// whole incoming node, and _Replaced lets that happen at most once per matcher.
    /// </summary>
    private class ReplacementNodeMatcher : NodeMatcher
    {
        private readonly MatchedNode _Container;
        private readonly RootedSemanticOutlineNode _CurrentScopeInContainer;
        private bool _Replaced;

        public ReplacementNodeMatcher(RootedSemanticOutlineNode node, MatchedNode container)
        {
            _Container = container;
            _CurrentScopeInContainer = node;
            foreach (var child in container.Candidate.Children.EnsureNotNull())
                AddCandidate(new MatchedNode { Candidate = child, Document = container.Document });
        }

        protected override PatchOperation CreateOperation(OutlinedSnippet incomingSnippetKey, RootedSemanticOutlineNode[] runOfSimilarNodes, bool insertAfter)
        {
            if (_Replaced)
                throw new Exception($"The {_Container} node has already been replaced");
            _Replaced = true;
            return new PatchOperation.ReplaceNodeOperation(incomingSnippetKey, _CurrentScopeInContainer, _Container);
        }
    }

    private abstract class PatchOperation
    {
        public abstract CoarseTextEdit CreateEdit(IEditingParamsProvider persistence, int promptID, List<PersistentScope> newScopes);

        /// <summary>
        /// Accepts only non-negative, non-empty ranges; start equal to end is rejected.
        /// </summary>
        private static bool IsValidRange(int start, int end) => start >= 0 && end >= 0 && end > start;

        /// <summary>
        /// Returns the leading whitespace of the node's line, taken from the primary location or,
        /// if that is invalid, from the start of the whole range. For example, "    void F()" gives
        /// "    ".
        /// </summary>
        protected static string GetNodeSourceLine(RootedSemanticOutlineNode node, string[] sourceLines)
        {
            var coordinates = node.PrimaryLocation;
            if (!coordinates.Valid)
                coordinates = node.EntireRange.InclusiveStart;
            return LineTokenizer.GetLeadingWhitespace(sourceLines.TryGet(coordinates.Line));
        }

        /// <summary>
        /// OldNode holds the incoming node, whose text is copied, and NewCandidate holds the
        /// existing node, whose lines are overwritten.
        /// </summary>
        public class ReplaceNodeOperation : PatchOperation
        {
            public readonly OutlinedSnippet Source;
            public readonly RootedSemanticOutlineNode OldNode;
            public readonly MatchedNode NewCandidate;

            public ReplaceNodeOperation(OutlinedSnippet snippet, RootedSemanticOutlineNode incomingNode, MatchedNode existingNode)
            {
                Source = snippet;
                OldNode = incomingNode;
                NewCandidate = existingNode;
            }

            public override CoarseTextEdit CreateEdit(IEditingParamsProvider persistence, int promptID, List<PersistentScope> newScopes)
            {
                int firstIncomingStartLine = OldNode.EntireRange.InclusiveStart.Line;
                int firstIncomingEndLineExcl = OldNode.EntireRange.ExclusiveEnd.Line + 1;
                if (!IsValidRange(firstIncomingStartLine, firstIncomingEndLineExcl))
                    throw new Exception($"Failed to replace {OldNode}. Invalid incoming node range.");

                var existingNodeRange = NewCandidate.Candidate.Node.EntireRange;
                int replacedNodeStart = existingNodeRange.InclusiveStart.Line;
                int replacedNodeEnd = existingNodeRange.ExclusiveEnd.Line + 1;
                if (!IsValidRange(replacedNodeStart, replacedNodeEnd))
                    throw new Exception($"Failed to replace {NewCandidate.Candidate.Node}. Invalid outgoing node location.");

                var newNodeHeaderLines = Source.Snippet.Lines.Slice(firstIncomingStartLine, firstIncomingEndLineExcl - firstIncomingStartLine);
                // Incoming lines are reindented from the incoming node's indentation to that of
                // the existing node, which is read from the document's Tags lines.
                var indentationChange = new IndentationChange(GetNodeSourceLine(OldNode, Source.Snippet.Lines), GetNodeSourceLine(NewCandidate.Candidate.Node, NewCandidate.Document.Tags));

                var indentation = persistence.GetParameters(NewCandidate.Document.SourcePath).Indentation;
                return new CoarseTextEdit(NewCandidate.Document.SourcePath, replacedNodeStart, replacedNodeEnd, indentationChange.ChangeLines(newNodeHeaderLines, indentation));
            }
        }

        /// <summary>
        /// Inserts a run of incoming nodes as a zero-length edit next to the existing Anchor.
        /// Reference, when set, is the adjacent matched incoming node that bounds the slice of
        /// incoming text.
        /// </summary>
        public class InsertNodesOperation : PatchOperation
        {
            public readonly OutlinedSnippet Source;
            public readonly RootedSemanticOutlineNode[] NewNodes;
            public readonly MatchedNode Anchor;
            public readonly RootedSemanticOutlineNode Reference;
            public readonly bool InsertAfter;

            public InsertNodesOperation(OutlinedSnippet snippet, RootedSemanticOutlineNode[] newNodes, MatchedNode existingNode, RootedSemanticOutlineNode after, bool insertAfterPreviousNode)
            {
                Source = snippet;
                NewNodes = newNodes;
                Anchor = existingNode;
                Reference = after;
                InsertAfter = insertAfterPreviousNode;
            }

            public override string ToString()
                => $"Insert {NewNodes?.Length} nodes " + (InsertAfter ? "after" : "before") + $" {Anchor}";

            public override CoarseTextEdit CreateEdit(IEditingParamsProvider persistence, int promptID, List<PersistentScope> newScopes)
            {
                int firstIncomingStartLine, lastIncomingEndLine, firstExistingStartLine;
                if (InsertAfter)
                {
                    if (Reference != null)
                        firstIncomingStartLine = Reference.EntireRange.ExclusiveEnd.Line+1;
                    else
                        firstIncomingStartLine = NewNodes.First().EntireRange.InclusiveStart.Line;
                    lastIncomingEndLine = NewNodes.Last().EntireRange.ExclusiveEnd.Line+1;
                    firstExistingStartLine = Anchor.Candidate.Node.EntireRange.ExclusiveEnd.Line+1;
                }
                else
                {
                    // Before: the text runs from the first new node up to the line where Reference
                    // starts, so lines between the run and Reference are carried too, and it is
                    // inserted at the line where Anchor starts.
                    firstIncomingStartLine = NewNodes[0].EntireRange.InclusiveStart.Line;
                    if (Reference != null)
                        lastIncomingEndLine = Reference.EntireRange.InclusiveStart.Line;
                    else
                        lastIncomingEndLine = NewNodes.Last().EntireRange.ExclusiveEnd.Line+1;
                    firstExistingStartLine = Anchor.Candidate.Node.EntireRange.InclusiveStart.Line;
                }

                if (firstIncomingStartLine < 0 || lastIncomingEndLine < 0 || lastIncomingEndLine <= firstIncomingStartLine)
                    throw new Exception($"Failed to insert {NewNodes[0]} near {Anchor}. Invalid node ranges.");
                if (firstExistingStartLine < 0)
                    throw new Exception($"Failed to insert nodes near {Anchor.Candidate.Node}. Invalid node location.");

                // Indentation is measured from Reference when present, otherwise from the first
                // new node.
                var indentationChange = new IndentationChange(GetNodeSourceLine(Reference ?? NewNodes.FirstOrDefault(), Source.Snippet.Lines), GetNodeSourceLine(Anchor.Candidate.Node, Anchor.Document.Tags));

                var newLines = Source.Snippet.Lines.Slice(firstIncomingStartLine, lastIncomingEndLine - firstIncomingStartLine);

                // Each inserted node gets a new full-quoting scope for the anchor's document.
                // These scopes are only collected here and restored by the caller after all edits
                // are applied.
                foreach (var node in NewNodes)
                {
                    var document = new OutlineDocument(Anchor.Document.SourcePath, node);
                    document.Origin = new PersistentScopeOrigin.AICreatedSymbol();
                    var scope = document.CreateScope(new ReferencedNodeQuotingMode.Full(), promptID + 1);
                    newScopes.Add(scope);
                }

                var i2 = persistence.GetParameters(Anchor.Document.SourcePath).Indentation;

                // Equal start and end lines make the edit a pure insertion before
                // firstExistingStartLine.
                return new CoarseTextEdit(Anchor.Document.SourcePath, firstExistingStartLine, firstExistingStartLine, indentationChange.ChangeLines(newLines, i2));
            }
        }

        public class ReplaceFileOperation : PatchOperation
        {
            public readonly DocumentPath Path;
            public readonly string[] Lines;

            /// <summary>
            /// An invalid path throws at construction, before any edit is built.
            /// </summary>
            public ReplaceFileOperation(DocumentPath file, string[] newContent)
            {
                Path = file;
                if (!file.IsValid)
                    throw new ArgumentException("Missing file path");
                Lines = newContent;
            }

            public override CoarseTextEdit CreateEdit(IEditingParamsProvider persistence, int promptID, List<PersistentScope> newScopes)
                => CoarseTextEdit.ReplaceEntireFile(Path, Lines);
        }
    }

    /// <summary>
    /// Pairs a snippet with the outline parsed from its lines. Node line numbers in Outline index
    /// into Snippet.Lines, which the insert and replace operations rely on when slicing.
    /// </summary>
    public class OutlinedSnippet
    {
        public readonly Snippet Snippet;
        public readonly WrappedSemanticOutline Outline;

        public OutlinedSnippet(Snippet snippet, WrappedSemanticOutline outline)
        {
            Snippet = snippet;
            Outline = outline;
        }
    }
}
