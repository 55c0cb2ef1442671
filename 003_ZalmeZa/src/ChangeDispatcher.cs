using System;
using System.Windows;
using System.Collections.Generic;

/// <summary>
/// Keeps a copy-on-write array of listeners so that Notify can loop over them without taking the
/// lock.
/// </summary>
public class ChangeDispatcher {
    public void Notify(RangeMapping mapping)
    {
        // Loops over the snapshot, so a listener that subscribes or unsubscribes during a callback
        // changes only the next Notify.
        foreach (IChangeListener2 t in snapshot)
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
    List<IChangeListener2> listeners=new List<IChangeListener2>();
    IChangeListener2[] snapshot=new IChangeListener2[0];
}
