/*
 * Flattens a list of nodes into one depth-first sequence in which each node comes before its
 * descendants. One overload works on SimpleTreeNode lists and the other on EnumFilteredNode lists.
 * For the second overload the style type argument cannot be inferred, so callers must state it.
 */
using MeldeTia.Trees;
using System.Collections.Generic;

public static class NodeExtensions
{
    public static IEnumerable<T1> FlattenNodes<T1>(this IObservableList<T1> source) where T1 : SimpleTreeNode<T1>
    {
        foreach (var node in source)
        {
            yield return node;
            foreach (var descendant in node.Children.FlattenNodes())
                yield return descendant;

        }
    }

    public static IEnumerable<T1> FlattenNodes<T1, T2>(this IObservableList<T1> source) where T1 : EnumFilteredNode<T1, T2> where T2 : System.Enum
    {
        foreach (var node in source)
        {
            yield return node;
            foreach (var descendant in node.Children.FlattenNodes<T1, T2>())
                yield return descendant;

        }
    }
}
