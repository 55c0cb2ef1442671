/*
 * A flat tree model that hides each node failing an active filter and collects the nodes to
 * expand. Filters are registered with AddFilter, and any change to the set of filters, or to a
 * filter's state, asks for a rebuild. During OnRebuilding, each filter whose ShowAllNodes is false
 * is applied recursively to every root, and each node's IsHidden is set. The ancestors to expand
 * are gathered into a marker set that Source names. When no filter is active, an earlier pass is
 * undone by showing every node again and marking the path to the selected node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class FilteredTree<T1>: FlatTreeModel<T1> where T1 : class, IFlatTreeNode
{
    private readonly NodeFilter<T1> textFilter;
    private IDocumentNamer source;
    private bool filtersApplied;
    private IMarkerSet markers;
    private int rebuildDepth;
    public NodeFilter<T1> TextFilter => textFilter;
    public IDocumentNamer Source { get => source; set => source = value; }

    public FilteredTree(bool createTextFilter = true)
    {
        // With createTextFilter false, TextFilter stays null, and so does Id.
        if (createTextFilter)
            AddFilter(textFilter = new NodeFilter<T1>());
    }

    public override string Id => TextFilter?.Text;

    readonly List<IFilterableTree<T1>> registeredFilters = new List<IFilterableTree<T1>>();
    public void AddFilter(IFilterableTree<T1> filter)
    {
        registeredFilters.Add(filter);
        filter.FilterChanged += OnFilterChanged;
        // Adding a filter requests a rebuild at once, so the tree reflects the filter before it
        // ever raises FilterChanged.
        RequestRebuild(true);
    }

    public void RemoveFilter(IFilterableTree<T1> filter)
    {
        if (registeredFilters.Remove(filter))
        {
            filter.FilterChanged -= OnFilterChanged;
            RequestRebuild(true);
        }
    }

    void OnFilterChanged(object sender, EventArgs e) => RequestRebuild(true);

    protected override void OnRebuilding()
    {
        try
        {
            rebuildDepth++;
            base.OnRebuilding();

            // Filters that show all nodes are left out of the pass, so they hide nothing and get
            // no start or finish calls.
            var filters = registeredFilters.Where(x => !x.ShowAllNodes).ToArray();
            foreach (var filter in filters)
                (filter as IFilterPassListener)?.OnFilteringStarted();

            IMarkerSet hierarchy = null;

            if (filters.Length > 0)
            {
                hierarchy = Source?.NameDocument("filters");
                foreach (var r in Nodes)
                    ApplyFilters(r, filters, hierarchy, SelectedNode);
                // filtersApplied records that some nodes may be hidden, so a later pass with no
                // active filters knows it must show them again.
                filtersApplied = true;
            }
            else if (filtersApplied)
            {
                ResetHidden(Nodes);
                filtersApplied = false;
                if (Source != null)
                {
                    // Walks up from the selected node through ParentExpandableNode and marks each
                    // ancestor, so the selection stays reachable once filtering ends.
                    for (var i = (SelectedNode as IPersistentNode)?.ParentExpandableNode; i != null; i = i.ParentExpandableNode)
                        (hierarchy ?? (hierarchy = Source?.NameDocument("filters")))?.Add3(i);
                }
            }
            // The previous marker set is disposed before it is replaced; if no marker set was made
            // in this pass, markers ends up null.
            DisposeHelper.Dispose(ref markers);
            markers = hierarchy;

            // OnFilteringFinished runs after applying, so filters hold refreshed state only for the
            // duration of one pass.
            foreach (var filter in filters)
                (filter as IFilterPassListener)?.OnFilteringFinished();

        }
        finally
        {
            // rebuildDepth is lowered in finally, so an exception during filtering does not leave
            // it raised.
            rebuildDepth--;
        }
    }
    static void ResetHidden<T0>(IEnumerable<T0> nodes) where T0 : class, IFlatTreeNode
    {
        if (nodes == null)
            return;
        foreach (var v in nodes)
        {
            v.IsHidden = false;
            ResetHidden(v.GetChildNodes(false));
        }
    }

    [Flags]
    enum FilterFlags
    {
        None = 0,
        Matched = 1,
        ExpandPath = 2,
        SelectedNode = 4
    }

    /// <summary>
    /// Returns flags for the whole subtree. Matched is set if this node or any descendant passed
    /// every filter. ExpandPath is set if something here asks the ancestors to expand. SelectedNode
    /// is set if the selection is in the subtree.
    /// </summary>
    private static FilterFlags ApplyFilters(T1 node, IFilterableTree<T1>[] filters, IMarkerSet hierarchy, T1 selectedNode, bool?[] inherited = null, bool lazyChildren = false)
    {
        // inherited holds the decision for each filter that an ancestor has already fixed. It is
        // copied so that a node's ClassifyAction cannot change the array its siblings receive.
        var matches = new bool?[filters.Length];
        if (inherited == null)
            inherited = new bool?[filters.Length];
        else
        {
            var clones = new bool?[inherited.Length];
            for (int i = 0; i < inherited.Length; i++)
                clones[i] = inherited[i];
            inherited = clones;
        }

        int skipChildrenCount = 0;
        int expandPathCount = 0;
        bool doNotExpand = false;
        for (int i = 0; i < filters.Length; i++)
        {
            var outcome = filters[i].ApplyFilterToNode(node);
            // A decision inherited from an ancestor takes priority. Otherwise the filter's result
            // is classified: a null value leaves this node undecided, and ClassifyAction may also
            // fix the decision for descendants through inherited[i].
            matches[i] = inherited[i] ?? ExpansionPropagation.ClassifyAction(ref inherited[i], outcome.Result);
            if ((outcome.Flags & FilterOutcomeFlags.SkipUncreatedChildren) != 0)
                skipChildrenCount++;
            if ((outcome.Flags & FilterOutcomeFlags.ExpandPath) != 0)
                expandPathCount++;
            if ((outcome.Flags & FilterOutcomeFlags.DoNotExpand) != 0)
                doNotExpand = true;
        }

        // When every filter asks to skip them, children not yet created are not forced into
        // existence.
        if (skipChildrenCount == filters.Length)
            lazyChildren = true;

        FilterFlags result = FilterFlags.None;
        // lazyChildren passes forceCreation as false, so child lists that were never created are
        // not built just to be filtered.
        foreach (var i in node.GetChildNodes(!lazyChildren).EnsureNotNull())
            result |= ApplyFilters((T1)i, filters, hierarchy, selectedNode, inherited, lazyChildren);

        bool children = (result & FilterFlags.Matched) != 0;

        // Each undecided filter takes the outcome of the subtree, so such a node is kept exactly
        // when some descendant matched. For example, a folder stays visible because one file
        // inside it passed.
        for (int i = 0; i < matches.Length; i++)
        {
            ref bool? item = ref matches[i];
            var value = item.GetValueOrDefault();
            if (!item.HasValue)
            {
                value = children;
                item = value;
            }
        }

        var allMatched = matches.All(x => x.Value);

        node.IsHidden = !allMatched;

        // A node is marked for expansion only if it is visible and a request to expand came from
        // below. A DoNotExpand flag from any filter blocks this.
        if (allMatched && (result & FilterFlags.ExpandPath) != 0 && hierarchy != null)
        {
            var persistent = node as IPersistentNode;
            if (persistent != null)
                if (!doNotExpand)
                    hierarchy.Add3(persistent);
        }

        if (allMatched)
            result |= FilterFlags.Matched;
        // An ExpandPath flag from any filter asks the parent to expand even if this node itself is
        // hidden.
        if (expandPathCount > 0)
            result |= FilterFlags.ExpandPath;

        // The selected node always sends an expand request upward, so each visible ancestor marks
        // itself for expansion.
        if (node == selectedNode)
            result |= FilterFlags.ExpandPath | FilterFlags.SelectedNode;

        return result;
    }

    public void Refresh()
    {
        RequestRebuild(true);
    }
}
