/*
 * Adds bulk insert and remove to ObservableCollection, editing the inner Items list directly and
 * raising one collection-changed event per call instead of one per item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

public class RangeObservableCollection<T> : ObservableCollection<T>
{
    public void InsertRange(int index, IEnumerable<T> collection)
    {
        if (collection == null)
            throw new ArgumentNullException("collection");

        // The input is materialized first, so an empty sequence returns without raising any event.
        var newItems = collection.ToArray();
        if (newItems.Length == 0)
            return;

        var i = index;
        foreach (var item in newItems)
            Items.Insert(i++, item);

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItems.ToList(), index));
    }

    public void RemoveRange(int index, int count)
    {
        var removedItems = Items.Skip(index).Take(count).ToArray();
        for (int i = 0; i < count; i++)
        {
            // Later items shift down after each removal, so index 2 with count 3 removes the items
            // first at 2, 3 and 4.
            Items.RemoveAt(index);
        }

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItems.ToList(), index));
    }
}
