/*
 * Keeps a node's list of children and keeps each child's link to the tree in step with the owner
 * context. Adding, inserting or replacing a child calls SetTree(owner) on the new node, and
 * removing, clearing or replacing a child detaches the old node with SetTree(null). Each change,
 * and each Sort, then raises a content-changed event, first through the owner's Bind and then
 * through ListChanged. SetOwner attaches every child again when the owner changes, so a subtree
 * moves along with its root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using MeldeTia.Trees;

internal class ChildCollection<T1>: IObservableList<T1>, IList<T1> where T1 : class, IFlatTreeNode
{
    IContextHolder owner;
    List<T1> items = new List<T1>();

    public ChildCollection(IContextHolder owner) => this.owner = owner;

    public void Sort(Comparison<T1> comparison)
    {
        // When the comparison is null, children are sorted by Name with case-insensitive ordinal
        // order, so "b", "A", "c" becomes "A", "b", "c".
        if (comparison == null)
            comparison = (first, second) => StringComparer.OrdinalIgnoreCase.Compare(first.Name, second.Name);
        items.Sort(comparison);
        RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
    }

    T1 Attach(T1 node)
    {
        node.SetTree(owner);
        return node;
    }

    private void RaiseChanged(TreeChangedEventArgs args)
    {
        // owner is null for a node that belongs to no tree, and then only ListChanged subscribers
        // hear of the change.
        owner?.Bind(args);
        ListChanged?.Invoke(this, args);
    }

    public event TypedEventHandler<IObservableList<T1>, TreeChangedEventArgs> ListChanged;

    public T1 this[int index]
    {
        get => items[index];
        set
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            (items[index] as IFlatTreeNode)?.SetTree(null);
            items[index] = Attach(value);
            RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
        }
    }

    public int Count => items.Count;

    public bool IsReadOnly => false;

    public void Add(T1 item)
    {
        // A null item is ignored without an error here, while the indexer setter throws for null.
        if (item == null)
            return;

        items.Add(Attach(item));
        RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
    }

    public void AddRange<T0>(IEnumerable<T0> source) where T0 : T1
    {
        if (source == null)
            return;
        foreach (var item in source)
        {
            Attach(item);
            items.Add(item);
        }
        // One event covers the whole batch instead of one per item, and it is raised even when
        // source is empty.
        RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
    }

    public void InsertRange<T0>(int index, IEnumerable<T0> source) where T0 : T1
    {
        if (source == null)
            return;
        // The source is turned into an array once, so a lazy sequence is read only one time and
        // each item is attached before it is inserted.
        var sourceItems = source.ToArray();
        T1[] converted = new T1[sourceItems.Length];
        for (int i = 0; i < sourceItems.Length; i++)
            converted[i] = sourceItems[i];

        foreach (var item in sourceItems)
            Attach(item);

        items.InsertRange(index, converted);
        RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
    }

    public void Clear()
    {
        foreach (var item in items)
            item.SetTree(null);
        items.Clear();
        RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
    }

    public bool Contains(T1 item)
    {
        return items.Contains(item);
    }

    public void CopyTo(T1[] array, int arrayIndex)
    {
        items.CopyTo(array, arrayIndex);
    }

    public IEnumerator<T1> GetEnumerator()
    {
        return items.GetEnumerator();
    }

    public int IndexOf(T1 item)
    {
        return items.IndexOf(item);
    }

    public void Insert(int index, T1 item)
    {
        // int.MaxValue means "append": with three items, Insert(int.MaxValue, x) puts x at index
        // 3.
        if (index == int.MaxValue)
            index = items.Count;
        items.Insert(index, Attach(item));
        RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
    }

    public bool Remove(T1 item)
    {
        if (!items.Remove(item))
            return false;

        // The item is detached only when it was actually in the list; a missing item changes
        // nothing and raises no event.
        item.SetTree(null);
        RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
        return true;
    }

    public void RemoveAt(int index)
    {
        var item = items[index];
        items.RemoveAt(index);
        item.SetTree(null);
        RaiseChanged(new TreeChangedEventArgs.ContentChangedArgs());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return items.GetEnumerator();
    }

    internal void SetOwner(IContextHolder newOwner)
    {
        // Setting the same owner again does nothing. Otherwise each child is attached again, and a
        // TreeNodeBase child then passes the new owner on to its own children.
        if (owner == newOwner)
            return;
        owner = newOwner;
        foreach (var item in items)
            Attach(item);
    }
}
