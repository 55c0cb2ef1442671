/*
 * Extension methods that carry both ends of a SourceRange through an ILineMatcher. ClampRange
 * fails as a whole, returning SourceRange.Invalid, if either end can't be moved; TransformRange
 * maps each end independently through MoveBy and builds the range from whatever comes back.
 */
using ZalmeZa.Editor.Coordinates;

public static class RangeExtensions {
    public static SourceRange ClampRange(this ILineMatcher matcher,SourceRange r,bool inclusive=true,ITextMoveListener.ChangeMode m=ITextMoveListener.ChangeMode.Default)
    {
        SourceCoordinates s=r.InclusiveStart, e=r.ExclusiveEnd;
        if (!matcher.TryMoveToNext(ref s,inclusive,m) || !matcher.TryMoveToNext(ref e,inclusive,m))
            return SourceRange.Invalid;
        return new SourceRange(s,e);
    }

    public static SourceRange TransformRange(this ILineMatcher matcher, SourceRange r, ITextMoveListener.ChangeMode m, bool inclusive = true, bool strict = false)
    {
        SourceCoordinates s=r.InclusiveStart, e=r.ExclusiveEnd;
        SourceCoordinates fs=matcher.MoveBy(s,m,inclusive,strict), fe=matcher.MoveBy(e,m,inclusive,strict);
        return new SourceRange(fs,fe);
    }
}
