/*
 * Static helpers over sequences, arrays, lists, dictionaries and hash sets, most taking a delegate
 * that converts, filters or scores each item. The methods that use yield are lazy, so their null
 * checks and delegate calls run only when the caller enumerates. The eager methods copy into a new
 * array, list or dictionary at once. Most helpers treat a null source as empty instead of
 * throwing. ApplyChange replays an ObservableCollection change event onto a second list through a
 * converter. FindOrInsert keeps a list sorted and free of duplicates by comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Collections;

public static class EnumerableExtensions
{

    #region Cycles / List Iterators / Delegates

    public delegate T2 TransformAction<T1, T2>(T1 item);

    public delegate void ItemAction<T1>(T1 item);

    public delegate T Factory<T>();

    /// <summary>
    /// Yields the seed, then each value next returns, and stops at the first null. A null seed
    /// yields nothing. The class constraint is there so the null test can end the loop.
    /// </summary>
    public static IEnumerable<T1> Generate<T1>(T1 seed, Func<T1, T1> next) where T1 : class
    {
        for (T1 cur = seed; cur != null; cur = next(cur))
            yield return cur;
    }

    /// <summary>
    /// Null items never match, because the is test is false for null. Returns default(T1) when no
    /// item has the type.
    /// </summary>
    public static T1 FirstOfType<T1>(this IEnumerable aa)
    {
        foreach (object i in aa)
            if (i is T1)
            {
                return (T1)i;
            }
        return default(T1);
    }

    /// <summary>
    /// Null ranges in the params array are skipped rather than enumerated, so Concat(a, null, b)
    /// yields a's items then b's.
    /// </summary>
    public static IEnumerable<T1> Concat<T1>(params IEnumerable<T1>[] aa)
    {
        foreach (IEnumerable<T1> rng in aa)
            if (rng != null)
                foreach (T1 i in rng)
                    yield return i;
    }

    /// <summary>
    /// Filters as well as casts. Items not of type T1, including nulls, are dropped silently rather
    /// than throwing as Enumerable.Cast would.
    /// </summary>
    public static IEnumerable<T1> Cast<T1>(IEnumerable aa)
    {
        foreach (object i in aa)
            if (i is T1)
            {
                T1 xx = (T1)i;
                yield return xx;
            }
    }

    public static IEnumerable<T2> Select<T1, T2>(IEnumerable<T1> source, TransformAction<T1, T2> delg)
    {
        if (source == null) yield break;
        foreach (T1 i in source)
            yield return delg(i);
    }

    /// <summary>
    /// Eager counterpart of Select: the result has the same length and order as source, and a null
    /// source gives null rather than an empty array.
    /// </summary>
    public static T2[] SelectArray<T1, T2>(T1[] source, TransformAction<T1, T2> delg)
    {
        if (source == null) return null;
        T2[] rv = new T2[source.Length];
        for (int i = 0; i < source.Length; i++)
            rv[i] = delg(source[i]);
        return rv;
    }

    /// <summary>
    /// Keeps the first item with the highest score, because only a strictly greater score replaces
    /// it. With scores 3, 7, 7 the first 7 wins. An item scoring int.MinValue never beats the
    /// starting mx. If no item passes the filter, the result is default(T1).
    /// </summary>
    public static T1 MaxBy<T1>(IEnumerable<T1> source, TransformAction<T1, int> delg, TransformAction<T1, bool> filter = null)
    {
        T1 itm = default(T1);
        int mx = int.MinValue;
        foreach (T1 i in source)
        {
            if (filter == null || filter(i))
            {
                int cur = delg(i);
                if (cur > mx)
                {
                    mx = cur;
                    itm = i;
                }
            }
        }
        return itm;
    }

    /// <summary>
    /// A null flt passes every item, so this then behaves like Select.
    /// </summary>
    public static IEnumerable<T2> SelectWhere<T1, T2>(IEnumerable<T1> source, TransformAction<T1, T2> cnv, TransformAction<T1, bool> flt)
    {
        if (source == null) yield break;
        foreach (T1 i in source)
            if (flt == null || flt(i))
                yield return cnv(i);
    }

    public static T2[] SelectWhereToArray<T1, T2>(IEnumerable<T1> source, TransformAction<T1, T2> cnv, TransformAction<T1, bool> flt = null)
    {
        // ToArrayList turns a null sequence into an empty array. SelectWhere yields nothing for a
        // null source, so a null source gives an empty array here, not null.
        return ToArrayList<T2>(SelectWhere<T1, T2>(source, cnv, flt));
    }

    public static IEnumerable<T1> CastSelectWhere<T1>(IEnumerable aa, TransformAction<object, T1> cnv, TransformAction<object, bool> flt = null)
    {
        if (aa == null) yield break;
        foreach (object i in aa)
            if (flt == null || flt(i))
                yield return cnv(i);
    }

    public static int Count<T1>(IEnumerable<T1> source, TransformAction<T1, bool> delg)
    {
        if (source == null) return 0;
        int rv = 0;
        foreach (T1 i in source)
            if (delg(i)) rv++;
        return rv;
    }

    /// <summary>
    /// A null delg matches the first item, so this returns the first element or dflt when the
    /// sequence is empty.
    /// </summary>
    public static T1 FindFirst<T1>(IEnumerable<T1> source, TransformAction<T1, bool> delg, T1 dflt = default(T1))
    {
        if (source == null) return dflt;
        foreach (T1 i in source)
            if (delg == null || delg(i))
                return i;
        return dflt;
    }

    /// <summary>
    /// Returns -1 both when nothing matches and when either argument is null.
    /// </summary>
    public static int IndexOfArray<T1>(T1[] aa, TransformAction<T1, bool> checker)
    {
        if (aa == null || checker == null) return -1;
        for (int i = 0; i < aa.Length; i++)
        {
            T1 o = aa[i];
            if (checker(o)) return i;
        }
        return -1;
    }
    public static int IndexOfList<T1>(List<T1> aa, TransformAction<T1, bool> checker)
    {
        if (aa == null || checker == null) return -1;
        for (int i = 0; i < aa.Count; i++)
        {
            T1 o = aa[i];
            if (checker(o)) return i;
        }
        return -1;
    }

    /// <summary>
    /// A null want is matched by reference against null items, so want.Equals is never called on
    /// null. Otherwise want's own Equals decides, not an IEqualityComparer.
    /// </summary>
    public static bool Contains<T>(IEnumerable<T> ll, T want)
    {
        if (want == null)
        {
            foreach (T c in ll)
                if (c == null)
                    return true;
        }
        else
        {
            foreach (T c in ll)
                if (want.Equals(c))
                    return true;
        }
        return false;
    }

    public static T1[] ToArrayList<T1>(IEnumerable<T1> lnq)
    {
        List<T1> lst = new List<T1>();
        if (lnq != null) foreach (T1 item in lnq) lst.Add(item);
        return lst.ToArray();
    }
    public static List<T1> ToList<T1>(IEnumerable<T1> lnq)
    {
        List<T1> lst = new List<T1>();
        if (lnq != null) foreach (T1 item in lnq) lst.Add(item);
        return lst;
    }

    /// <summary>
    /// A null sequence counts as empty, so null and an empty list compare equal. Both enumerators
    /// step together, and the result is false as soon as one runs out before the other.
    /// </summary>
    public static bool SequenceEqual<T1>(IEnumerable<T1> left, IEnumerable<T1> right, Func<T1, T1, bool> comparer = null)
    {
        using (IEnumerator<T1> l = left != null ? left.GetEnumerator() : null)
        using (IEnumerator<T1> r = right != null ? right.GetEnumerator() : null)
        {
            while (true)
            {
                bool hasLeft = l != null && l.MoveNext();
                bool hasRight = r != null && r.MoveNext();
                if (!hasLeft && !hasRight) return true;
                if (!hasLeft || !hasRight) return false;
                T1 lv = l.Current;
                T1 rv = r.Current;
                // Two nulls at the same position count as equal. Exactly one null is a mismatch,
                // and this test runs before Equals or comparer so neither ever sees a null.
                if (lv == null && rv == null) continue;
                if (lv == null || rv == null) return false;
                if (comparer != null)
                {
                    if (!comparer(lv, rv)) return false;
                }
                else if (!lv.Equals(rv)) return false;
            }
        }
    }

    public static bool IsNullOrEmpty<T1>(this T1[] aa) { return aa == null || aa.Length == 0; }
    /// <summary>
    /// Any() starts an enumeration, so a lazy or single-pass sequence may have its first element
    /// consumed by this check.
    /// </summary>
    public static bool IsNullOrEmpty<T1>(this IEnumerable<T1> items) { return items == null || !items.Any(); }
    public static bool IsNullOrEmpty(this string text) { return string.IsNullOrEmpty(text); }
    #endregion

    #region String format

    /// <summary>
    /// The delimiter is placed only when the builder already holds text. With delg results "", "a",
    /// "b" the output is "a b", with no delimiter before "a".
    /// </summary>
    public static string Join<T1>(IEnumerable<T1> source, TransformAction<T1, string> delg, string delimiter = " ")
    {
        StringBuilder rv = new StringBuilder();
        foreach (T1 i in source)
        {
            if (rv.Length != 0)
                rv.Append(delimiter);
            rv.Append(delg(i));
        }
        return rv.ToString();
    }
    #endregion

    #region Dictionary (Convert to)

    /// <summary>
    /// Each item becomes a key. A later duplicate overwrites the earlier entry instead of throwing
    /// as Add would. Without delg every value is default(T2), which makes the result work as a set.
    /// </summary>
    public static Dictionary<T1, T2> ToDictionaryKeyed<T1, T2>(IEnumerable<T1> source, TransformAction<T1, T2> delg = null)
    {
        Dictionary<T1, T2> rv = new Dictionary<T1, T2>();
        if (source != null)
            foreach (T1 ii in source)
                rv[ii] = (delg == null) ? default(T2) : delg(ii);
        return rv;
    }

    /// <summary>
    /// delg supplies both key and value for each item, and on a repeated key the last pair wins.
    /// </summary>
    public static Dictionary<T1, T2> ToDictionaryKeyed<T1, T2, T3>(IEnumerable<T3> source, TransformAction<T3, KeyValuePair<T1, T2>> delg = null)
    {
        Dictionary<T1, T2> rv = new Dictionary<T1, T2>();
        if (source != null)
            foreach (T3 ii in source)
            {
                KeyValuePair<T1, T2> pp = delg(ii);
                rv[pp.Key] = pp.Value;
            }
        return rv;
    }

    /// <summary>
    /// Despite the name, caseSensitive true selects the case-sensitive invariant comparer and false
    /// the case-insensitive one. Under the case-insensitive comparer, "A" and "a" share one entry
    /// whose value comes from the later string.
    /// </summary>
    public static Dictionary<string, T1> ToDictionaryIgnoreCase<T1>(IEnumerable<string> source, bool caseSensitive, TransformAction<string, T1> delg = null)
    {
        Dictionary<string, T1> rv = new Dictionary<string, T1>(caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase);
        if (source != null)
            foreach (string ii in source)
                rv[ii] = (delg == null) ? default(T1) : delg(ii);
        return rv;
    }
    #endregion

    #region Iterator
    /// <summary>
    /// Streams items in first-seen order and skips repeats, using the dictionary only as a set of
    /// keys already yielded.
    /// </summary>
    public static IEnumerable<T1> Distinct<T1>(IEnumerable<T1> ll)
    {
        if (ll == null) yield break;
        Dictionary<T1, bool> seen = new Dictionary<T1, bool>();
        foreach (T1 i in ll)
        {
            if (seen.ContainsKey(i)) continue;
            seen[i] = true;
            yield return i;
        }
    }
    #endregion

    #region IntRangeFirstHalfOpen

    /// <summary>
    /// The upper bound is inclusive: Range(2, 4) yields 2, 3, 4, and a bound below first yields
    /// nothing.
    /// </summary>
    public static IEnumerable<int> Range(int first, int limMinusOne)
    {
        for (int i = first; i <= limMinusOne; i++)
            yield return i;
    }

    /// <summary>
    /// The slot is i - first, so RangeSelect(3, 5, f) returns {f(3), f(4), f(5)}.
    /// </summary>
    public static T1[] RangeSelect<T1>(int first, int limMinusOne, TransformAction<int, T1> delg)
    {
        if (limMinusOne < first) return new T1[0];
        T1[] aa = new T1[limMinusOne - first + 1];
        for (int i = first; i <= limMinusOne; i++)
            aa[i - first] = delg(i);

        return aa;
    }
    #endregion

    #region Compare

    public static bool ArrayEquals<T1>(T1[] aa, T1[] bb, IEqualityComparer<T1> comp = null)
    {
        if (aa == null && bb == null) return true;
        if (aa == null || bb == null) return false;
        if (aa.Length != bb.Length) return false;
        // Without a comparer, the type's default equality is used, which handles null elements.
        if (comp == null) comp = EqualityComparer<T1>.Default;
        for (int i = 0; i < bb.Length; i++)
            if (!comp.Equals(aa[i], bb[i])) return false;

        return true;
    }
    public static bool BytesEqual(byte[] aa, byte[] bb)
    {
        if (aa == null && bb == null) return true;
        if (aa == null || bb == null) return false;
        if (aa.Length != bb.Length) return false;
        for (int i = 0; i < bb.Length; i++)
            if (aa[i] != bb[i]) return false;

        return true;
    }
    /// <summary>
    /// Scans each start position where the whole pattern still fits. Data {1,2,3} and pattern {2,3}
    /// try positions 0 and 1 and return 1. An empty pattern matches at 0.
    /// </summary>
    public static int IndexOfBytes(byte[] data, byte[] pattern)
    {
        for (int i = 0; i <= data.Length - pattern.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
                if (data[i + j] != pattern[j])
                {
                    match = false;
                    break;
                }
            if (match) return i;
        }
        return -1;
    }
    #endregion

    #region ObservableCollections 

    /// <summary>
    /// Replays one CollectionChanged event from src onto obs, converting new items with cnv.
    /// Indices in the event refer to src, so obs must already match src position for position
    /// before the call.
    /// </summary>
    public static void ApplyChange<T1, T2>(ObservableCollection<T1> src, NotifyCollectionChangedEventArgs nss, IList<T2> obs, Func<T1, T2> cnv)
    {
        int stt = 0;
        switch (nss.Action)
        {
            case NotifyCollectionChangedAction.Add:
                stt = nss.NewStartingIndex;
                // The insert index moves forward after each item so a multi-item add keeps its
                // order: items x and y at index 2 land at 2 and 3.
                foreach (T1 i in nss.NewItems.OfType<T1>())
                    obs.Insert(stt++, cnv(i));
                break;
            case NotifyCollectionChangedAction.Remove:
                // Removes from the last removed index back down to the first. Going upward would
                // shift later items into indices not yet removed.
                stt = nss.OldStartingIndex + nss.OldItems.Count - 1;
                for (; stt >= nss.OldStartingIndex; stt--)
                    obs.RemoveAt(stt);
                break;
            case NotifyCollectionChangedAction.Replace:
                // Each new item overwrites the slot at the old start index plus its offset, so obs
                // keeps its length.
                stt = 0;
                for (; stt < nss.NewItems.Count; stt++)
                    obs[nss.OldStartingIndex + stt] = cnv((T1)nss.NewItems[stt]);
                break;
            case NotifyCollectionChangedAction.Move:
                // Only single-item moves are handled; anything larger throws.
                if (nss.OldItems.Count != 1)
                    throw new Exception("Moving multiple items is not implemented");
                if (obs is ObservableCollection<T2>)
                    ((ObservableCollection<T2>)obs).Move(nss.OldStartingIndex, nss.NewStartingIndex);
                else
                {
                    // Lists without a native Move get a remove and an insert. NewStartingIndex is
                    // used as is after the removal, the same index a single-item move reports for
                    // its final position.
                    T2 itm = obs[nss.OldStartingIndex];
                    obs.RemoveAt(nss.OldStartingIndex);
                    stt = nss.NewStartingIndex;
                    obs.Insert(stt, itm);
                }
                break;
            // Reset only empties obs. Items still in src are not copied back by this method.
            case NotifyCollectionChangedAction.Reset: obs.Clear(); break;
        }
    }
    #endregion

    #region Array - Extend, HashSet - Extend, Compare

    /// <summary>
    /// Returns null only when both inputs are null. One null side counts as empty, and the result
    /// is always a new array.
    /// </summary>
    public static T1[] Combine<T1>(T1[] left, T1[] right)
    {
        if (left == null && right == null) return null;
        int ll = (left == null) ? 0 : left.Length;
        int lr = (right == null) ? 0 : right.Length;
        T1[] rv = new T1[ll + lr];
        if (ll != 0) left.CopyTo(rv, 0);
        if (lr != 0) right.CopyTo(rv, ll);
        return rv;
    }

    public static HashSet<T1> Union<T1>(HashSet<T1> left, HashSet<T1> right)
    {
        // When one set is null the other instance itself is returned, not a copy. Only when both
        // are present is a new set built.
        if (left == null || right == null) return left ?? right;
        HashSet<T1> rv = new HashSet<T1>(left);
        rv.UnionWith(right);
        return rv;
    }

    /// <summary>
    /// Returns true when the values differ, so callers can stop at the first field that decides an
    /// order and use diff as the result.
    /// </summary>
    public static bool CompareUInt64(ulong lval, ulong rval, out int diff)
    {
        diff = lval.CompareTo(rval);
        return diff != 0;
    }

    public static bool CompareBool(bool lval, bool rval, out int diff)
    {
        // A true value sorts before false: lval true against rval false gives -1.
        if (lval == rval) diff = 0;
        else diff = lval ? -1 : 1;
        return diff != 0;
    }
    #endregion

    public static T1[] FlattenArrays<T1>(params T1[][] yy)
    {
        // Total length is summed first so one array is allocated: {1,2} and {3} give a length of
        // 3, filled in argument order.
        T1[] rv = new T1[yy.Sum(i => i.Length)];
        int i1 = 0;
        foreach (T1[] t2 in yy)
        {
            Array.Copy(t2, 0, rv, i1, t2.Length);
            i1 += t2.Length;
        }
        return rv;
    }

    #region IEnumerator
    public static int CountEqualPositions<T1>(IEnumerable<T1> left, IEnumerable<T1> right)
    {
        // Pairs items by position and stops at the end of the shorter sequence. Left {1,2,3} and
        // right {1,5,3,4} give 2.
        using (IEnumerator<T1> l = left.GetEnumerator()) using (IEnumerator<T1> r = right.GetEnumerator())
        {
            int cnt = 0;
            while (l.MoveNext() && r.MoveNext())
                if (EqualityComparer<T1>.Default.Equals(l.Current, r.Current)) cnt++;
            return cnt;
        }
    }
    #endregion


    public static IEnumerable<T1> ConcatAll<T1>(params IEnumerable<T1>[] rangesToAppend)
    {
        foreach (IEnumerable<T1> rng in rangesToAppend)
            if (rng != null)
                foreach (T1 i in rng)
                    yield return i;
    }
    #region Sorted insert
    /// <summary>
    /// The list must already be sorted ascending. An item that compares equal is returned instead
    /// of inserting value, so duplicates are never added.
    /// </summary>
    public static T FindOrInsert<T>(IList<T> lst, T value) where T : IComparable
    {
        return (T)FindOrInsertObject((IList)lst, value);
    }
    public static object FindOrInsertObject(IList lst, object value)
    {
        // A null list or null value returns value unchanged and inserts nothing.
        if (lst == null || value == null) return value;
        var pos = 0;
        for (int i = 0; i < lst.Count; i++)
        {
            // A value that is not IComparable scores 1 against every item, so it is appended at
            // the end.
            var cmpr = (value as IComparable)?.CompareTo(lst[i]) ?? 1;
            if (cmpr == 0) return lst[i];
            // pos ends one past the last item smaller than value. In {1,3,5}, value 4 gives pos 2,
            // and the list becomes {1,3,4,5}.
            if (cmpr > 0) pos = i + 1;
        }
        lst.Insert(pos, value);
        return value;
    }
    #endregion
}
