using System;
using System.Windows;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Keeps a copy-on-write array of listeners so that Notify can loop over them without taking the
/// lock.
/// </summary>
public class ChangeDispatcher {
    public void Notify(RangeMapping mapping)
    {
        // Loops over the snapshot, so a listener that subscribes or unsubscribes during a callback
        // changes only the next Notify.
        foreach (ITextMoveListener t in snapshot)
            t.OnTextMoved(mapping.Start, mapping.End, mapping.Target);
    }

    public ICloneable Subscribe()
    {
        // The removal callback rebuilds the snapshot under the same lock as Subscribe, so the list
        // and the array never drift apart.
        Subscription watcher=new Subscription(
            delegate(Subscription w) {
                lock(listeners)
                {
                    listeners.Remove(w);
                    snapshot=listeners.ToArray();
                }
            }
        );
        lock(listeners)
        {
            listeners.Add(watcher);
            snapshot=listeners.ToArray();
        }
        // The caller holds the returned token; the subscription is removed only through the
        // callback given to Subscription.
        return watcher.GetToken();
    }
    List<ITextMoveListener> listeners=new List<ITextMoveListener>();
    ITextMoveListener[] snapshot=new ITextMoveListener[0];

    /// <summary>
    /// One listener in the list. It records each move, and as the token it carries positions and
    /// ranges taken before the moves through them; clones share it, and disposing the last one
    /// removes it through the callback.
    /// </summary>
    class Subscription : ITextMoveListener, ICloneable
    {
        readonly Action<Subscription> remove;
        readonly List<RangeMapping> segments=new List<RangeMapping>();
        int references;

        public Subscription(Action<Subscription> remove)
        {
            this.remove=remove;
        }

        public void OnTextMoved(SourceCoordinates start, SourceCoordinates end, SourceCoordinates target)
        {
            lock(segments)
                segments.Add(new RangeMapping(start, end, target));
        }

        public ICloneable GetToken()
        {
            return Clone();
        }

        public ICloneable Clone()
        {
            lock(segments)
                references++;
            return this;
        }

        public void Dispose()
        {
            lock(segments)
            {
                if (references==0 || --references>0)
                    return;
            }
            remove(this);
        }

        public RangeMapping[] Segments
        {
            get { lock(segments) return segments.ToArray(); }
        }

        /// <summary>
        /// A position inside text that a move replaced can't be carried unless allowOutsideRange
        /// is set; it then goes to where the replacement ends.
        /// </summary>
        public bool TryMoveToNext(ref SourceCoordinates position, bool allowOutsideRange = true, ITextMoveListener.ChangeMode mode = ITextMoveListener.ChangeMode.Default)
        {
            foreach (RangeMapping m in Segments)
            {
                if (!allowOutsideRange && position.Valid && position>m.Start && position<m.End)
                    return false;
                m.TransformCoordinates(position, out position);
            }
            return true;
        }

        public SourceCoordinates MoveBy(SourceCoordinates position, ITextMoveListener.ChangeMode mode, bool allowOutsideRange = true, bool strict = false)
        {
            return TryMoveToNext(ref position, allowOutsideRange || !strict, mode) ? position : SourceCoordinates.Invalid;
        }

        public bool ContainsRange(SourceRange range)
        {
            return FindMove(range, true);
        }

        public bool IntersectsRange(SourceRange range)
        {
            return FindMove(range, false);
        }

        /// <summary>
        /// Whether a recorded move lies inside the range (or touches it), the range being carried
        /// through the moves before it.
        /// </summary>
        bool FindMove(SourceRange range, bool inside)
        {
            foreach (RangeMapping m in Segments)
            {
                if (inside ? m.Start>=range.InclusiveStart && m.End<=range.ExclusiveEnd : m.Start<=range.ExclusiveEnd && m.End>=range.InclusiveStart)
                    return true;
                m.TransformRange(ref range);
            }
            return false;
        }
    }
}
