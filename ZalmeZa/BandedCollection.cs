/*
 * Splits one shared master list into contiguous bands, each a typed view over its own run of
 * items. Bands are chained newest first through previous. A band's run starts after the summed
 * counts of all bands created before it, so later bands sit further along the master list. When
 * enumerable lists are requested, each band keeps a shadow copy, and Validate compares every copy
 * with the master list before and after each change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class BandedCollection<T>
{
    /// <summary>
    /// The most recently created band; following previous from here reaches every band and ends at
    /// the first one created.
    /// </summary>
    BandNodeBase _FirstGroup;
    IItemList<T> _MasterList;
    readonly bool _BuildLists;

    /// <summary>
    /// Throws on the first item where any band's shadow copy differs from the master list; it does
    /// nothing when shadow lists are off.
    /// </summary>
    void Validate()
    {
        if (_BuildLists)
            for (BandNodeBase g = _FirstGroup; g != null; g = g.previous)
                g.Validate();
    }

    public BandedCollection(IItemList<T> masterList, bool createEnumerableLists)
    {
        _MasterList = masterList;
        _BuildLists = createEnumerableLists;
    }

    public IBand<TAdded> CreateBand<TAdded>() where TAdded : T
    {
        // The new band links to the current newest band, so it starts empty at the end of all
        // earlier bands.
        Band<TAdded> g = new Band<TAdded>(this, _FirstGroup, _BuildLists);
        _FirstGroup = g;
        return g;
    }

    abstract class BandNodeBase
    {
        public readonly BandNodeBase previous;
        protected readonly int depth;
        int _Count;
        public abstract void Validate();
        public int Count
        {
            get { return _Count; }
            protected set { _Count = value; }
        }
        protected BandNodeBase(BandNodeBase previousBand)
        {
            previous = previousBand;
            depth = (previousBand != null ? previousBand.depth : 0) + 1;
        }
    }

    class Band<TAdded> : BandNodeBase, IBand<TAdded> where TAdded : T
    {
        readonly BandedCollection<T> _Owner;
        List<TAdded> _Shadow;

        public Band(BandedCollection<T> owner, BandNodeBase previousBand, bool trackItems) : base(previousBand)
        {
            _Owner = owner;
            if (trackItems)
                _Shadow = new List<TAdded>();
        }

        public void InsertItems(IEnumerable<TAdded> items)
        {
            _Owner.Validate();
            if (_Shadow != null)
                _Shadow.AddRange(items);
            // New items go at the end of this band's run: with earlier bands holding 3 and 2 items
            // and this band holding 4, they are inserted at master index 5 + 4 = 9.
            int index = GetOffset();
            int count = items.Count();
            _Owner._MasterList.InsertRange(index + Count, items.Cast<T>());
            Count += count;
            _Owner.Validate();
        }

        public void ClearItems()
        {
            _Owner.Validate();
            if (_Shadow != null)
                _Shadow.Clear();
            int index = GetOffset();
            // Removing the whole run needs no bookkeeping in later bands, because GetOffset sums
            // the counts on each call.
            _Owner._MasterList.RemoveRange(index, Count);
            Count = 0;
            _Owner.Validate();
        }

        public void RemoveWhere(Predicate<TAdded> pred)
        {
            _Owner.Validate();
            // Matches are collected first, so the band's own enumeration is not running over the
            // master list while it changes.
            HashSet<TAdded> matchingItems = this.Where(i => pred(i)).ToHashSet(null);
            if (_Shadow != null)
                _Shadow.RemoveAll(matchingItems.Contains);
            _Owner._MasterList.RemoveAll(matchingItems);
            Count -= matchingItems.Count;
            _Owner.Validate();
        }

        /// <summary>
        /// Sums the counts of all earlier bands, so earlier bands of 3 and 2 items give offset 5.
        /// </summary>
        public int GetOffset()
        {
            int index = 0;
            for (BandNodeBase g = previous; g != null; g = g.previous)
                index += g.Count;
            return index;
        }

        public IEnumerator<TAdded> GetEnumerator()
        {
            int index = GetOffset();
            for (int i = 0; i < Count; i++)
                yield return (TAdded)_Owner._MasterList[index + i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override void Validate()
        {
            if (_Shadow == null)
                return;
            int index = GetOffset();
            for(int i=0;i<Count;i++)
                if (!EqualityComparer<TAdded>.Default.Equals(_Shadow[i], (TAdded)_Owner._MasterList[index + i]))
                    throw new InvalidOperationException(string.Format("Validation failed: item mismatch at index {0}", (index + i)));
        }

        /// <summary>
        /// Replaces the list that Validate checks against; passing null turns checking off for this
        /// band.
        /// </summary>
        public void SetSnapshot(List<TAdded> list)
        {
            _Shadow = list;
        }

        public override string ToString()
        {
            return string.Format("Band #{0} with {1} items", depth, Count);
        }
    }

    public interface IBand<TAdded> : IEnumerable<TAdded> where TAdded : T
    {
        void InsertItems(IEnumerable<TAdded> items);
        void ClearItems();
        void RemoveWhere(Predicate<TAdded> pred);
        int GetOffset();
    }
}
