/*
 * A tree node that takes part in text filtering and highlights matches in its name.
 * ApplyTextFilter reports whether the name contains the filter text, ignoring case.
 * HighlightBlocks builds coloured blocks for each occurrence, using the style given to the
 * constructor. EnumerateDescendants walks the subtree depth first.
 */
using MeldeTia.Text;
using MeldeTia.Trees;
using MeldeTia.Trees.Presentable;
using System;
using System.Collections.Generic;

public class EnumFilteredNode<T1, T2> : TreeNodeBase<T1>, IFilterableNode, IFlatTreeNode, ITreeRow, IPresentableTreeNodeWithHighlightBlocks where T1 : class, IFlatTreeNode where T2 : Enum
{
    private readonly T2 highlightStyle;
    public new IObservableList<T1> Children => base.Children;

    public EnumFilteredNode(T2 highlightStyle, string name = null) : base(name) => this.highlightStyle = highlightStyle;

    public virtual ColoredTextBlockCollection HighlightBlocks
    {
        get
        {
            var filter = EffectiveTextFilterForHighlighting;
            if (string.IsNullOrEmpty(filter))
                return null;

            return ColoredTextBlockCollection.HighlightAll(Name, filter, StringComparison.OrdinalIgnoreCase, highlightStyle);
        }
    }

    public virtual FilterOutcome ApplyTextFilter(string text)
    {
        // This is raised before matching so that bound views read HighlightBlocks again, and that
        // property reads the filter text fresh each time.
        OnPropertyChanged("HighlightBlocks");
        // A match asks for the path to this node to be expanded. A miss, or a null Name, gives a
        // Warning result with no flags.
        if (Name != null && Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            return new FilterOutcome(StatusCode.Ok, FilterOutcomeFlags.ExpandPath);
        else
            return FilterOutcome.FromResult(StatusCode.Warning);
    }

    public IEnumerable<T1> EnumerateDescendants(bool includeSelf)
    {
        if (includeSelf && this is T1 self)
            yield return self;

        foreach (var child in Children)
        {
            yield return child;
            // The walk only goes into children of this same node type; other children are
            // returned, but their subtrees are not walked.
            if (child is EnumFilteredNode<T1, T2> node)
                foreach (var descendant in node.EnumerateDescendants(false))
                    yield return descendant;
        }
    }
}
