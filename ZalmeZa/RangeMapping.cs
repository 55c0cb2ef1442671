/*
 * Describes one text move in which the span Start..End is replaced and its end lands at Target.
 * Positions before Start are untouched, positions inside the span collapse to Target, and
 * positions after End keep their distance from End. Merge folds two consecutive insertions or
 * deletions into one mapping.
 */
using System;
using ZalmeZa.Editor.Coordinates;

public struct RangeMapping
{

    public readonly SourceCoordinates Start;
    public readonly SourceCoordinates End;
    public readonly SourceCoordinates Target;

    public SourceRange Range {
        get { return new SourceRange(Start, End); }
    }

    public bool IsSingleLine {
        get { return Start.Line==End.Line && Start.Line==Target.Line;  }
    }

    /// <summary>
    /// Example: Start (2,0), End (2,5), Target (2,1) gives a delta of -4 chars on the same line.
    /// </summary>
    public CoordinateDelta GetDelta() {
        return Target - End;
    }

    bool IsInsertion {
        get { return Start==End; }
    }
    bool IsDeletion {
        get { return Start==Target; }
    }

    public override string ToString() {

        return string.Format("[{0} .. {1}] => {2}", Start,End, Target);
    }

    public static RangeMapping?  Merge(RangeMapping x, RangeMapping y) {

        // Two insertions chain when y starts where x's inserted text ends; the result inserts at
        // x.Start up to y.Target.
        if (x.IsInsertion && y.IsInsertion)
        {
            if (y.Start == x.Target)
                return new RangeMapping(x.Start, x.Start, y.Target);
        }
        else if (x.IsDeletion && y.IsDeletion)
        {
            // Example: x deletes (0,2)-(0,5) and y deletes (0,2)-(0,4); the end becomes (0,4) plus
            // 3 chars, i.e. (0,2)-(0,7).
            if (y.Start == x.Target) // source end moved!
                return new RangeMapping(x.Start, y.End + (x.End - x.Target), x.Start);
            else if (y.End == x.Start) // source start moved!
                return new RangeMapping(y.Start, x.End, y.Start);
        }
        // Mixed insertion and deletion pairs, and pairs that don't touch, are not merged.
        return null;
    }

    public RangeMapping(SourceCoordinates cs, SourceCoordinates ce, SourceCoordinates ca) {

        this.Start = cs;
        this.End = ce;
        this.Target = ca;
    }


    /// <summary>
    /// The span is rebuilt only if at least one end moved; an unmoved end keeps its value because
    /// TransformCoordinates copies its input first.
    /// </summary>
    public bool TransformRange(ref SourceRange span) {
        SourceCoordinates s1, s2;
        bool c1 = TransformCoordinates(span.InclusiveStart, out s1), c2 = TransformCoordinates(span.ExclusiveEnd, out s2);
        if (c1 || c2)
            span = new SourceRange(s1, s2);
        return (c1 || c2);
    }

    public bool TransformCoordinates(SourceCoordinates c, out SourceCoordinates res) {
        res=c;
        // Invalid positions and those before Start stay unchanged and return false.
        if (c.Valid && c >= Start) {
            if (c > End) {
                CoordinateDelta delta = c - End;
                res = Target + delta;
            } else
                res = Target;
            return true;
        }
        return false;
    }
}
