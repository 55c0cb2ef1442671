/*
 * SelectionModel wraps an IList and gives out position handles (ModelItem) and trackers that keep
 * a position valid while the list changes. Every collection change or source replacement bumps
 * Version, refreshes every registered tracker, notifies the current tracking session, and raises
 * Changed with ItemsSourceChanged. Trackers add themselves to the model when constructed and stay
 * there until disposed. TrackingSession keeps a set of selected item objects plus a range anchor,
 * and registers itself as the model's current session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Controls.RuleBased;

public class SelectionModel : IChangeTracker
{
    /// <summary>
    /// Can be swapped by SetItemsSource; all range checks read its current Count.
    /// </summary>
    private IList _itemsSource;

    /// <summary>
    /// Incremented on each refresh, so a stored value shows whether the list has changed since.
    /// </summary>
    public int Version
    {
        get;
        private set;
    }

    /// <summary>
    /// The most recently created session; cleared only when that same session is disposed.
    /// </summary>
    TrackingSession _MultiPositionSelection;

    public event TypedEventHandler<IChangeTracker, GridEventArgs> Changed;

    /// <summary>
    /// Live trackers refreshed on every change; trackers add and remove themselves here.
    /// </summary>
    readonly HashSet<TrackerBase> _references = new HashSet<TrackerBase>();

    public SelectionModel(IList itemsSource)
    {
        _itemsSource = itemsSource;
        // Only observable lists are watched; changes to a plain IList go unnoticed until
        // SetItemsSource.
        if (itemsSource is INotifyCollectionChanged ncc)
            ncc.CollectionChanged += HandleItemsSourceChanged;
    }

    /// <summary>
    /// Out-of-range indexes, including -1, give null instead of throwing.
    /// </summary>
    object GetItemAt(int index)
    {
        if (index >= 0 && index < _itemsSource.Count)
            return _itemsSource[index];
        else
            return null;
    }

    void HandleItemsSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshAllReferences();
    }
    /// <summary>
    /// Trackers are refreshed before Changed is raised, so handlers already see updated indexes.
    /// </summary>
    void RefreshAllReferences()
    {
        Version++;
        foreach (var r in _references)
            r.Refresh();

        _MultiPositionSelection?.OnModelChanged();
        Changed?.Invoke(this, new GridEventArgs.ItemsSourceChangedEventArgs());
    }

    /// <summary>
    /// Null requests are ignored. An item not in the list still raises the event, with reference
    /// index -1.
    /// </summary>
    public void RequestSelection(object ev)
    {
        if (ev == null)
            return;

        var item = _itemsSource.IndexOf(ev);
        Changed?.Invoke(this, new SelectionRequestEventArgs(this, ev, item));
    }

    /// <summary>
    /// A null target means the left edge. Left maps to 0, any other side to Count-1, and an index
    /// is rounded. An empty list or an unknown target kind leaves the index out of range, so the
    /// result is null.
    /// </summary>
    public ILayoutElementSource GetItem(NavigationTarget target)
    {
        int dx = -1;
        if (target == null)
            target = new NavigationTarget.EdgeTarget(Side.Left);

        if (target is NavigationTarget.EdgeTarget edge)
        {
            if (edge.Edge == Side.Left)
                dx = 0;
            else
                dx = _itemsSource.Count - 1;
        }
        else if (target is NavigationTarget.IndexTarget indexTarget)
            dx = (int)Math.Round(indexTarget.Index);

        if (dx >= 0 && dx < _itemsSource.Count)
            return new ModelItem(this, dx);

        return null;
    }

    /// <summary>
    /// Empty list, zero items per line, or zeroPosition give an all-zero slice, which also avoids
    /// dividing by zero. Example: extent 1000 with 4 per line gives rowSize 250; offset 600 gives
    /// pageSize 2; 10 items give Remaining 8 and HasMore true.
    /// </summary>
    public ScrollSlice CreateSnapshot(bool zeroPosition, ViewportRange currentPosition)
    {
        if (_itemsSource.Count == 0 || currentPosition.ItemsPerLine == 0 || zeroPosition)
            return new ScrollSlice(0, 0, 0, false, false);
        // Uses the smaller of the start and end indexes; an end that is not a ModelItem counts as
        // 0.
        int minRow = Math.Min((currentPosition.StartItem as ModelItem)?.Index ?? 0, (currentPosition.EndItem as ModelItem)?.Index ?? 0);

        int totalCount = _itemsSource.Count;

        double rowSize = currentPosition.ExtentSize / currentPosition.ItemsPerLine;
        double pageSize = Math.Floor(currentPosition.ViewportOffset / rowSize);

        return new ScrollSlice(minRow, Math.Max(0, totalCount - pageSize), pageSize, false, (totalCount > pageSize));
    }

    /// <summary>
    /// The old list is unsubscribed first so it no longer triggers refreshes. The refresh then
    /// moves or clamps every tracker to the new list.
    /// </summary>
    internal void SetItemsSource(IList replacementCollection)
    {
        var ncc = _itemsSource as INotifyCollectionChanged;
        if (ncc != null)
            ncc.CollectionChanged -= HandleItemsSourceChanged;
        _itemsSource = replacementCollection;
        var ncc2 = _itemsSource as INotifyCollectionChanged;
        if (ncc2 != null)
            ncc2.CollectionChanged += HandleItemsSourceChanged;
        RefreshAllReferences();
    }

    /// <summary>
    /// Carries the requested item and its index; CreateTracker returns an ItemTracker that
    /// registers with the model and follows that item.
    /// </summary>
    class SelectionRequestEventArgs : GridEventArgs.ItemEventArgs
    {
        readonly SelectionModel _source;
        readonly int _reference;
        public SelectionRequestEventArgs(SelectionModel source, object item, int reference) : base(item)
        {
            _source = source;
            _reference = reference;
        }
        public override ISuspendScope CreateTracker()
        {
            return new ItemTracker(_source, Item, _reference, "SelectionRequest");
        }
    }
    /// <summary>
    /// Registers itself with the owner on construction and unregisters on Dispose. Subclasses
    /// update index in Refresh. Suspend turns the current index into a ModelItem, or null when it
    /// is out of range, such as -1.
    /// </summary>
    abstract class TrackerBase : ISuspendScope, IDisposable
    {
        protected readonly SelectionModel owner;
        protected readonly string label;
        protected int index;

        public abstract void Refresh();

        protected TrackerBase(SelectionModel list, int index, string description)
        {
            owner = list;
            this.index = index;
            label = description;
            owner._references.Add(this);
        }

        public int Index => index;

        public void Dispose()
        {
            owner._references.Remove(this);
        }

        public ILayoutElementSource Suspend()
        {
            if (index >= 0 && index < owner._itemsSource.Count)
                return new ModelItem(owner, index);
            else
                return null;
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(label))
                return base.ToString() + " (" + label + ")";
            else
                return base.ToString();
        }
    }

    /// <summary>
    /// Follows an item object; after a change its index becomes the item's new position, or -1 once
    /// the item is removed.
    /// </summary>
    class ItemTracker : TrackerBase
    {
        private readonly object _savedValueIfAvailable;
        public ItemTracker(SelectionModel list, object savedValueIfAvailable, int index, string description) : base(list, index, description)
        {
            _savedValueIfAvailable = savedValueIfAvailable;
        }
        /// <summary>
        /// Without a saved item there is nothing to look up, so the last index is kept.
        /// </summary>
        public override void Refresh()
        {
            if (_savedValueIfAvailable == null)
                return;
            index = owner._itemsSource.IndexOf(_savedValueIfAvailable);
        }
    }
    /// <summary>
    /// Follows a position rather than an item.
    /// </summary>
    class IndexTracker : TrackerBase
    {
        public IndexTracker(SelectionModel list, int index, string description) : base(list, index, description)
        {
        }
        /// <summary>
        /// Only clamps down when the list shrinks: index 7 in a list cut to 5 becomes 4, and an
        /// emptied list gives -1. The index is never increased.
        /// </summary>
        public override void Refresh()
        {
            index = Math.Min(index, owner._itemsSource.Count - 1);
        }
    }
    /// <summary>
    /// The selection set stores item objects, not indexes, so it survives reordering. _rangeStart
    /// is an IndexTracker anchoring range selections. Construction makes this the model's current
    /// session and seeds the set with the starting item.
    /// </summary>
    class TrackingSession : IObjectCollection, IDisposable
    {
        readonly SelectionModel _list;
        TrackerBase _rangeStart;
        public object[] Items => _TrackingSet.ToArray();
        readonly HashSet<object> _TrackingSet = new HashSet<object>();

        public TrackingSession(SelectionModel list, ModelItem lvl)
        {
            _list = list;
            _list._MultiPositionSelection = this;
            _rangeStart = lvl.CreateSelectionTracker(FocusState.Unfocused, "TrackingSetStart");
            _TrackingSet.Add(lvl.Tag);
        }

        /// <summary>
        /// Toggles the item: if present it is removed and false is returned; if absent it is added
        /// and true is returned. A null Tag returns false. It can also move the anchor to pos by
        /// replacing it through DisposeHelper.ReplaceDisposable.
        /// </summary>
        public bool Add(ILayoutElementSource pos, bool updateStartReference)
        {
            object o = pos?.Tag;
            if (o == null)
                return false;
            bool result = false;
            if (_TrackingSet.Remove(o))
                result = false;
            else
            {
                _TrackingSet.Add(o);
                result = true;
            }
            if (updateStartReference && pos is ModelItem e)
                DisposeHelper.ReplaceDisposable(ref _rangeStart, e.CreateSelectionTracker(FocusState.Unfocused, "TrackingSetToggle"));
            return result;
        }

        /// <summary>
        /// Adds every non-null item in the inclusive range between the anchor and pos that passes
        /// the predicate; nothing is taken out of the set. Example: anchor 2 and pos 5 check items
        /// 2 to 5.
        /// </summary>
        public void RemoveWhere(ILayoutElementSource pos, Predicate<object> predicate, bool updateStartReference)
        {
            var p = pos as ModelItem;
            if (p == null)
                return;
            int s = Math.Min(_rangeStart.Index, p.Index);
            int e = Math.Max(_rangeStart.Index, p.Index);
            // An anchor of -1, after its list emptied, makes the whole call do nothing.
            if (s < 0)
                return;
            for (int index = s; index <= e; index++)
            {
                var item = _list.GetItemAt(index);
                if (item != null)
                    if (predicate(item))
                        _TrackingSet.Add(item);
            }
            if (updateStartReference)
                DisposeHelper.ReplaceDisposable(ref _rangeStart, p.CreateSelectionTracker(FocusState.Unfocused, "TrackingSetRange"));
        }

        public bool Contains(ILayoutElementSource pos)
        {
            return pos != null && pos.Tag != null && _TrackingSet.Contains(pos.Tag);
        }

        /// <summary>
        /// Keeps only the anchor item selected; if the anchor is out of range the set ends up
        /// empty.
        /// </summary>
        public void Clear()
        {
            _TrackingSet.Clear();
            int selectedItem = _rangeStart.Index;
            var obj = _list.GetItemAt(selectedItem);
            if (obj != null)
                _TrackingSet.Add(obj);
        }

        /// <summary>
        /// Clears the model's session pointer only if no newer session has replaced this one.
        /// </summary>
        public void Dispose()
        {
            _rangeStart?.Dispose();
            if (_list._MultiPositionSelection == this)
                _list._MultiPositionSelection = null;
        }

        public void OnModelChanged()
        {
        }
    }

    /// <summary>
    /// Fixed index into the model. Tag looks up the item at that index each time, so it reflects
    /// later list edits.
    /// </summary>
    class ModelItem : ILayoutElementSource
    {
        readonly SelectionModel _source;
        readonly int _index;
        readonly int _sliceIndex;

        public int Index => _index;
        public int Depth => _sliceIndex;

        public ModelItem(SelectionModel source, int index)
        {
            _source = source;
            _index = index;
        }

        /// <summary>
        /// Null when the index is out of range or the stored entry is null.
        /// </summary>
        public object Tag => _source.GetItemAt(_index);
        public bool IsActive => _index == 0;
        public IChangeTracker Element => _source;

        /// <summary>
        /// Neighbour one step forward or back, or null past either end.
        /// </summary>
        public ILayoutElementSource WithState(bool next)
        {
            int siblingIndex = _index + (next ? 1 : -1);
            if (siblingIndex >= 0 && siblingIndex < _source._itemsSource.Count)
                return new ModelItem(_source, siblingIndex);
            else
                return null;
        }

        public ISuspendScope Resolve(FocusState anchorType, string anchorName)
        {
            return CreateSelectionTracker(anchorType, anchorName);
        }

        /// <summary>
        /// Unfocused gives an IndexTracker that keeps the position; Focused gives an ItemTracker
        /// that follows the item object; any other value throws ArgumentException.
        /// </summary>
        public TrackerBase CreateSelectionTracker(FocusState anchorType, string anchorName)
        {
            if (anchorType == FocusState.Unfocused)
                return new IndexTracker(_source, _index, anchorName);
            else if (anchorType == FocusState.Focused)
                return new ItemTracker(_source, Tag, _index, anchorName);
            else
                throw new ArgumentException();
        }

        /// <summary>
        /// Starts a session anchored at this item, which replaces the model's reference to any
        /// earlier session.
        /// </summary>
        public IObjectCollection Snapshot()
        {
            return new TrackingSession(_source, this);
        }
    }
}
