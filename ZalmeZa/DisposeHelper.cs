/*
 * Helpers for disposing objects one at a time or in collections, plus an instance form that runs
 * an Action on its first Dispose. The ref overloads swap the variable to null with
 * Interlocked.Exchange before disposing, so only one caller ever gets the object to dispose.
 * Dispose<T1> and both DisposeArray overloads swallow exceptions from Dispose; DisposeAll,
 * DisposeEach and DisposeEnumerable let them propagate.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using MeldeTia.Collections;

public class DisposeHelper : IDisposable
{
    /// <summary>
    /// The first Dispose swaps this to null and runs it, so later calls find null and do nothing.
    /// </summary>
    Action disposeAction;

    public DisposeHelper(Action disposeAction)
    {
        this.disposeAction = disposeAction;
    }

    /// <summary>
    /// Skips null elements and clears the list only after every element is disposed; an exception
    /// from one element stops the loop and leaves the list as it was.
    /// </summary>
    public static void DisposeAll<T1>(IList<T1> list) where T1 : IDisposable
    {
        if (list == null)
            return;
        foreach (T1 element in list)
            if (element != null)
                element.Dispose();
        list.Clear();
    }


    public void Dispose()
    {
        Interlocked.Exchange(ref disposeAction, null)?.Invoke();
    }
    public static void DisposeEach<T1>(IEnumerable<T1> items) where T1 : class, IDisposable
    {
        foreach (var v in items)
            (v as IDisposable)?.Dispose();
    }
    public static void Dispose<T1>(ref T1 obj) where T1 : class, IDisposable
    {
        // obj ends up null whether or not the Dispose call throws.
        var d = Interlocked.Exchange(ref obj, null);
        if (d != null)
            try { d.Dispose(); } catch {}
    }

    /// <summary>
    /// Only elements that implement IDisposable are disposed and the others are skipped; the
    /// collection itself is not disposed, but the variable is still set to null.
    /// </summary>
    public static void DisposeEnumerable<T1>(ref T1 items) where T1 : class, System.Collections.IEnumerable
    {
        var d = Interlocked.Exchange(ref items, null);
        if (d != null)
            foreach (var v in d)
                (v as IDisposable)?.Dispose();
    }


    /// <summary>
    /// Each element's exception is swallowed so the elements after it are still disposed.
    /// </summary>
    public static void DisposeArray<T1>(ref T1[] items) where T1 : class, IDisposable
    {
        var d = Interlocked.Exchange(ref items, null);
        if (d != null)
            foreach (var v in d)
                try 
                {
                    (v as IDisposable)?.Dispose();
                } 
                catch {}
    }

    public static void DisposeArray<T1>(ref CompactArray<T1> items) where T1 : class, IDisposable
    {
        var d = Interlocked.Exchange(ref items, null);
        if (d != null)
            foreach (var v in d)
                try { (v as IDisposable)?.Dispose(); } catch {}
    }

    /// <summary>
    /// items is a by-value parameter, so nulling it inside DisposeArray leaves the caller's array
    /// reference as it was.
    /// </summary>
    public static void DisposeItems<T1>(T1[] items) where T1 : class, IDisposable
    {
        DisposeArray<T1>(ref items);
    }

    /// <summary>
    /// The old value is disposed before newValue is stored; if both are the same object, it is
    /// disposed and then stored again.
    /// </summary>
    public static void ReplaceDisposable<T1>(ref T1 target, T1 newValue) where T1 : class, IDisposable
    {
        Dispose<T1>(ref target); target = newValue;
    }
}
