using System;
using System.Collections.Generic;

namespace ZalmeZa.Editor.Coordinates {
    /// <summary>
    /// Value type ordered by line, then by column. (-1,-1) means invalid, and int.MaxValue in a
    /// field means "past the end".
    /// </summary>
    [Serializable]
    public struct SourceCoordinates
    {           
        
        /// <summary>
        /// The line number. 0-based.
        /// </summary>
        public int Line;                
        /// <summary>
        /// The column number (0-based index of the character inside the line.
        /// </summary>
        public int CharOffset;          
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="line"></param>
        /// <param name="charoffset"></param>
        public SourceCoordinates(int line, int charoffset)
        {
            this.Line = line;
            this.CharOffset = charoffset;
        }

        /// <summary>
        /// Base-1 text without any brackets
        /// </summary>
        public string OneBasedText
        {
            get {
                // int.MaxValue is shown as "<max>", because adding 1 to it would overflow.
                string sl = Line==int.MaxValue ? "<max>" : (Line+1).ToString();
                string sc = CharOffset==int.MaxValue ? "<max>" : (CharOffset+1).ToString();
                return "(" + sl + ", " + sc + ")";
            }
        }

        /// <summary>
        /// whether they are the same
        /// </summary>
        /// <param name="p1">1st position</param>
        /// <param name="p2">2nd position</param>
        /// <returns>whether they are the same</returns>
        public static bool operator ==(SourceCoordinates p1, SourceCoordinates p2)
        {
            // Compares the fields only, so Invalid equals any other (-1,-1).
            return p1.CharOffset == p2.CharOffset && p1.Line == p2.Line;
        }

        /// <summary>
        ///  whether they differe
        /// </summary>
        /// <param name="p1">1st position</param>
        /// <param name="p2">2nd position</param>
        /// <returns>whether they differe</returns>
        public static bool operator !=(SourceCoordinates p1, SourceCoordinates p2)
        {
            return !(p1.CharOffset == p2.CharOffset && p1.Line == p2.Line);
        }
        
        /// <summary>
        /// compares two coordinates
        /// </summary>
        /// <param name="other">another point</param>
        /// <returns></returns>
        public int CompareTo(SourceCoordinates other) {
            // The line decides first, and the column only breaks ties: (2,0) sorts after (1,99).
            if (Line != other.Line)
                return Line.CompareTo(other.Line);
            else
                return CharOffset.CompareTo(other.CharOffset);
        }

        /// <summary>
        /// static comparer that can be used within generics
        /// </summary>
        public static readonly IComparer<SourceCoordinates> Comparer
            = new CoordinatesComparer();

        /// <summary>
        /// compares two coordinates
        /// </summary>
        /// <param name="p1">first coordinate</param>
        /// <param name="p2">second coordinate</param>        
        /// <returns>true if the first input coordinate preceeds the seconds</returns>
        public static bool operator < (SourceCoordinates p1, SourceCoordinates p2)
        {
            // Defines the same order as CompareTo; keep the two in step.
            if (p1.Line < p2.Line)
                return true;
            if (p1.Line > p2.Line)
                return false;
            if (p1.CharOffset < p2.CharOffset)
                return true;
            return false;
        }

        /// <summary>
        /// compares two coordinates
        /// </summary>
        /// <param name="p1">first coordinate</param>
        /// <param name="p2">second coordinate</param>        
        /// <returns>true if the first input coordinate precedes the seconds</returns>
        public static bool operator > (SourceCoordinates p1, SourceCoordinates p2)
        {
            if (p1.Line > p2.Line)
                return true;
            if (p1.Line < p2.Line)
                return false;
            if (p1.CharOffset > p2.CharOffset)
                return true;
            return false;
        }

        /// <summary>
        /// compares two coordinates
        /// </summary>
        /// <param name="p1">first coordinate</param>
        /// <param name="p2">second coordinate</param>
        /// <returns>false if the first input coordinate precedes the seconds</returns>
        public static bool operator >= (SourceCoordinates p1, SourceCoordinates p2)
        {
            // This is the exact negation of <. It stays consistent only because the order is total
            // over the two int fields.
            return !(p1 < p2);
        }

        /// <summary>
        /// compares two coordinates
        /// </summary>
        /// <param name="p1">first coordinate</param>
        /// <param name="p2">second coordinate</param>
        /// <returns>false if the first input coordinate follows the seconds</returns>
        public static bool operator <= (SourceCoordinates p1, SourceCoordinates p2)
        {
            return !(p1 > p2);
        }
        
        /// <summary>
        /// computes difference between two coordinates
        /// </summary>
        /// <param name="p1">first coordinate</param>
        /// <param name="p2">second coordinate</param>
        /// <returns>difference between two coordinates</returns>
        public static CoordinateDelta operator- (SourceCoordinates p1, SourceCoordinates p2)
        {                        
            // On one line the delta is a column difference. Across lines CharDelta is p1's
            // absolute column, not a difference: (5,7)-(3,2) gives +2 lines with column 7.
            if (p1.Line == p2.Line)
                return new CoordinateDelta() { LineDelta = 0, CharDelta = p1.CharOffset - p2.CharOffset };
            else
                return new CoordinateDelta() { LineDelta = p1.Line - p2.Line, CharDelta = p1.CharOffset };
        }

        /// <summary>
        /// shifts a point with a delta
        /// </summary>
        /// <param name="p1">first point</param>
        /// <param name="p2">location delta</param>
        /// <returns>shifted point</returns>
        public static SourceCoordinates operator+ (SourceCoordinates p1, CoordinateDelta p2)
        {
            // Mirrors operator-. With no line change the columns are added; otherwise CharDelta
            // becomes the absolute column. For example, (3,2)+(+2 lines, 7) gives (5,7), so
            // p2+(p1-p2)==p1.
            if (p2.LineDelta == 0)
                return new SourceCoordinates() { Line=p1.Line, CharOffset=p1.CharOffset + p2.CharDelta };
            else
                return new SourceCoordinates() { Line=p1.Line + p2.LineDelta, CharOffset=p2.CharDelta };
        }

        /// <summary>
        /// computes the hash code for the given object
        /// </summary>
        /// <returns>hash code</returns>
        public override int GetHashCode()  {
            // Lines that differ by a multiple of 65536, or columns of 65536 and above, can
            // collide. That is allowed, since equal values still hash equally.
            return (Line << 16) ^ CharOffset; // will work for almost all cases
        }

        /// <summary>
        /// whether two objects are equal
        /// </summary>
        /// <param name="obj">another object to check</param>
        /// <returns>true if it is the same as the current one</returns>
        public override bool Equals(object obj)   {
            if (obj==null) 
                return false;
            // obj holds a boxed copy, so this reference check never succeeds for a struct. The
            // field comparison below decides.
            if (obj==(object)this) 
                return true;
            if (!(obj is SourceCoordinates))
                return false;

            SourceCoordinates left = (SourceCoordinates)obj;
            return this==left;
        }

        /// <summary>
        /// default text
        /// </summary>
        /// <returns>human-readable description of the coordinate</returns>
        public override string ToString() {
            // Only -1 in either field counts as invalid. Other negative values still print as
            // one-based text.
            if (!Valid)
                return "(invalid)";
            return OneBasedText;
        }

        /// <summary>
        /// denotes an invalid coordinates.
        /// </summary>
        public static readonly SourceCoordinates Invalid
            = new SourceCoordinates(-1, -1);                           
        
        /// <summary>
        /// Computes a short string representation of the object
        /// </summary>
        public String ShortForm {            
            get { return string.Format("({0}, {1})",Line,CharOffset); }
        }

        /// <summary>
        /// whether the coordinates point at the valid location
        /// </summary>
        public bool Valid  {
            // Both fields are checked, so a half-invalid value such as (-1,5) is also invalid.
            get { return Line!=-1 && CharOffset!=-1; }
        }

        /// <summary>
        /// whether the cursor position is toward the end of the line
        /// </summary>
        public bool IsEndOfLine
        {
            // int.MaxValue stands for "end of the line, wherever that is"; EntireDocument uses it
            // as its end.
            get { return CharOffset == int.MaxValue; }
        }

        /// <summary>
        /// Adds given number of characters (can be negative) to the current point
        /// </summary>
        /// <param name="r">number ot add</param>
        /// <returns>modified coordinate</returns>
        public SourceCoordinates AddChars(int r)
        {
            return new SourceCoordinates(Line,CharOffset+r);
        }

        /// <summary>
        /// Converts coordinates to empty span
        /// </summary>
        /// <returns>output range</returns>
        public SourceRange ToEmptyRange() {
            return new SourceRange(this,this);
        }
        /// <summary>
        /// Converts coordinates to span denoting a single character
        /// </summary>
        /// <returns>output range</returns>
        public SourceRange ToRange(int len) {
            // len is added to the column on the same line. No line wrapping is done, and len can
            // be negative.
            return new SourceRange(this,WithCharOffset(CharOffset+len));
        }

        /// <summary>
        /// Changes character coordinate of the position while preserving the line.
        /// </summary>
        /// <param name="newCharOffset">new offset</param>
        /// <returns>new source coordinate</returns>
        public SourceCoordinates WithCharOffset(int newCharOffset) {
            return new SourceCoordinates(this.Line,newCharOffset);
        }

        /// <summary>
        /// Changes character coordinate of the position while preserving the line.
        /// </summary>
        /// <param name="newCharOffsetDelta">new offset</param>
        /// <returns>new source coordinate</returns>
        public SourceCoordinates WithCharDelta(int newCharOffsetDelta) {
            return new SourceCoordinates(this.Line,this.CharOffset+newCharOffsetDelta);
        }

        /// <summary>
        /// Type of comparison of following two points to a text span
        /// </summary>
        public enum SpanComparisonResult {
            /// <summary>
            /// The numbers show where the point sits relative to the span, from before it to after
            /// it.
            /// </summary>
            SpanPreceeds=0,
            SpanStartsAt=1,
            SpanContains=2,
            SpanPointsAt=3,
            SpanEndsAt=4,
            SpanFollows=5

        }

        /// <summary>
        /// Compares one source coordinate (this one) to a source range
        /// </summary>
        /// <param name="start">range start</param>
        /// <param name="end">range end</param>
        /// <returns>Type of comparison like <see cref="SpanComparisonResult"/></returns>
        public SpanComparisonResult CompareWithTextSpan(SourceCoordinates start, SourceCoordinates end) {            
            // The end is checked first, so an empty span at this point gives SpanPointsAt, not
            // SpanStartsAt.
            if (end<this) 
                return SpanComparisonResult.SpanPreceeds;
            if (end==this) {
                if (start==end)
                    return SpanComparisonResult.SpanPointsAt;
                else
                    return SpanComparisonResult.SpanEndsAt;
            } 
            // When the start and end are reversed, the results don't follow this ordering; callers
            // pass start<=end.
            if (start>this) 
                return SpanComparisonResult.SpanFollows;
            if (start==this) 
                return SpanComparisonResult.SpanStartsAt;
            return SpanComparisonResult.SpanContains;            
        }

        /// <summary>
        /// Compares one source coordinate (this one) to a source range
        /// </summary>
        /// <param name="r">range to compare to</param>
        /// <returns>Type of comparison like <see cref="SpanComparisonResult"/></returns>
        public SpanComparisonResult CompareWithTextSpan(SourceRange r) {
            // The end is exclusive for Contains but counts as SpanEndsAt here; the two tests
            // differ at the end point.
            return this.CompareWithTextSpan(r.InclusiveStart,r.ExclusiveEnd);
        }
    }
}

/// <summary>
/// Defines a difference between two coordinates.
/// </summary>
public struct CoordinateDelta  {

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="lineDelta">line delta</param>
    /// <param name="charDelta">character delta</param>
    public CoordinateDelta(int lineDelta, int charDelta) {
        LineDelta=lineDelta;
        CharDelta=charDelta;
    }

    /// <summary>
    /// Sums two deltas.
    /// </summary>
    /// <param name="d1">Original delta</param>
    /// <param name="d2">Additional delta</param>
    /// <returns>The sum.</returns>
    public static CoordinateDelta Add(CoordinateDelta d1, CoordinateDelta d2) {
        // Matches the + operator: a later multi-line delta replaces the column, and only a
        // same-line delta adds columns.
        if (d2.LineDelta==0)
            return new CoordinateDelta() { LineDelta=d1.LineDelta, CharDelta=d1.CharDelta + d2.CharDelta };
        else
            return new CoordinateDelta() { LineDelta=d1.LineDelta + d2.LineDelta, CharDelta=d2.CharDelta };
    }

    /// <summary>
    /// Computes the text in human-readable form.
    /// </summary>
    /// <returns>Human-readable text</returns>
    public override string ToString() {
        // Across lines CharDelta is an absolute column, so it is printed without a sign.
        if (LineDelta==0)
            return string.Format("{0}{1} chars",CharDelta>0?"+":"", CharDelta);
        else
            return string.Format("{0}{1} lines, character {2}",LineDelta>0?"+":"", LineDelta, CharDelta);
    }

    /// <summary>
    /// Whether this delta represents an empty movement.
    /// </summary>
    public bool IsZero {
        get { return LineDelta==0 && CharDelta==0; }
    }

    /// <summary>
    /// Line delta (number of source lines measured in integer lines).
    /// </summary>
    public int LineDelta;
    /// <summary>
    /// Character delta.
    /// </summary>
    public int CharDelta;
}

/// <summary>
/// Lets SourceCoordinates be used in sorted generic collections through the static Comparer.
/// </summary>
internal class CoordinatesComparer : IComparer<ZalmeZa.Editor.Coordinates.SourceCoordinates> {
    public int Compare(ZalmeZa.Editor.Coordinates.SourceCoordinates x, ZalmeZa.Editor.Coordinates.SourceCoordinates y) {
        return x.CompareTo(y);
    }
}

namespace ZalmeZa.Editor.Coordinates {

    /// <summary>
    /// Denotes a text range.
    /// </summary>
    public struct SourceRange
    {
        /// <summary>
        /// Line/column of the first character.
        /// </summary>
        public readonly SourceCoordinates InclusiveStart;

        /// <summary>
        /// Line/column of the first character after the last one.
        /// </summary>
        public readonly SourceCoordinates ExclusiveEnd;


        /// <summary>
        /// Whether the range falls into the same source line
        /// </summary>
        public bool IsSameLine {
            // This is true for an empty range, and also for a reversed range on one line.
            get { return InclusiveStart.Line==ExclusiveEnd.Line; }
        }


        /// <summary>
        /// Constructs a text range from its parts.
        /// </summary>
        /// <param name="inclusiveStart">start of the range</param>
        /// <param name="exclusiveEnd">end of the range</param>
        public SourceRange(SourceCoordinates inclusiveStart, SourceCoordinates exclusiveEnd)
        {
            InclusiveStart=inclusiveStart;
            ExclusiveEnd=exclusiveEnd;
        }
        
        /// <summary>
        /// Constructs empty text range from its part.
        /// </summary>
        public static SourceRange MakeEmpty(SourceCoordinates pos) {
            return new SourceRange(pos,pos);
        }

        /// <summary>
        /// Constructs text range within the same source line.
        /// </summary>
        /// <param name="line">line</param>
        /// <param name="startChar">character offset from the start of the line</param>
        /// <param name="endChar">character offset up to which the range should continue/</param>
        public static SourceRange MakeSingleLine(int line, int startChar, int endChar) {
            return new SourceRange( new SourceCoordinates(line,startChar), new SourceCoordinates(line,endChar));
        }

        /// <summary>
        /// Constructs text range from line/char offsets combo.
        /// </summary>
        /// <param name="line1">line of the first character</param>
        /// <param name="char1">character offset of the first character</param>
        /// <param name="line2">line of the last character</param>
        /// <param name="char2">character offset up to the end of the range/</param>
        public static SourceRange Make(int line1, int char1, int line2, int char2) {
            return new SourceRange(new SourceCoordinates(line1,char1),new SourceCoordinates(line2,char2));
        }
        
        /// <summary>
        /// Determines whether the range is valid.
        /// </summary>
        public bool IsValid  {
            get { return InclusiveStart.Valid && ExclusiveEnd.Valid; }
        }

        /// <summary>
        /// Determines whether the range falls into exact point of the code (no characters at all).
        /// </summary>
        public bool IsEmpty  {
            // The ends are compared by field; an inverted range is not empty.
            get { return this.InclusiveStart==this.ExclusiveEnd; }
        }

        /// <summary>
        /// Computes text in human-readable form.
        /// </summary>
        /// <returns>Human-readable description of the range.</returns>
        public override string ToString() {
            return string.Format("{0} - {1}",InclusiveStart,ExclusiveEnd);
        }

        /// <summary>
        /// Computes text in human-readable form in base-1 coordinates.
        /// </summary>
        public string OneBasedText {
            get {
                return InclusiveStart.OneBasedText + " - " + ExclusiveEnd.OneBasedText;
            }
        }

        /// <summary>
        /// Determines if the range contains a point.
        /// </summary>
        /// <param name="y">Point to check.</param>
        /// <returns>Whether the point falls into the range.</returns>
        public bool Contains(SourceCoordinates y) {
            // Half-open: the end point is not included, and an empty range contains nothing.
            return y>=InclusiveStart && y<ExclusiveEnd;
        }
        
        /// <summary>
        /// Overloaded function 'equals to' operator.
        /// </summary>
        public static bool operator ==(SourceRange r1, SourceRange r2) {
            return r1.InclusiveStart==r2.InclusiveStart && r1.ExclusiveEnd==r2.ExclusiveEnd;
        }
        /// <summary>
        /// Overloaded function 'not equals to' operator.
        /// </summary>
        public static bool operator !=(SourceRange r1, SourceRange r2) {
            return r1.InclusiveStart!=r2.InclusiveStart || r1.ExclusiveEnd!=r2.ExclusiveEnd;
        }

        /// <summary>
        /// Defines a range that embraces the entire document
        /// </summary>
        public static SourceRange EntireDocument {
            // The end uses int.MaxValue in both fields, so any real position compares as inside.
            get { return new SourceRange(new SourceCoordinates(0,0),new SourceCoordinates(int.MaxValue,int.MaxValue)); }
        }

        public static readonly SourceRange Invalid
            = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);

		/// <summary>
        /// Compares this range with the other one
        /// </summary>
        /// <param name="r">Compare to range</param>
        /// <returns>Result of the comparison</returns>
        public MessageKind CompareTo(SourceRange r) {
            // The result comes from ordering the starts and the ends, then from comparing one
            // range's end with the other's start.
            int ssc=this.InclusiveStart.CompareTo(r.InclusiveStart);
            int sec=this.ExclusiveEnd.CompareTo(r.ExclusiveEnd);

            if (ssc<0)// this starts before other
            {
                // This one starts earlier and ends no earlier, so it encloses r; Encloses depends
                // on this value.
                if (sec>=0)
                    return MessageKind.Debug;
                else
                {
                    // This one starts earlier and ends earlier, so the result depends on where our
                    // end falls against r's start: touching, before it, or overlapping.
                    int e2s=this.ExclusiveEnd.CompareTo(r.InclusiveStart);
                    if (e2s==0)
                        return MessageKind.Error;
                    else if (e2s<0)
                        return MessageKind.Build;
                    else
                        return MessageKind.Output;
                }
            } else if (ssc==0) {
                // Same start: identical, inside r, or enclosing r, depending on the ends.
                if (sec==0)
                    return MessageKind.Warning;
                else if (sec<0) // we are encloseD
                    return MessageKind.Test;
                else
                    return MessageKind.Debug;
            } else {
                if (sec<=0)
                    return MessageKind.Test;
                else {
                    // This one starts later and ends later, so the result depends on our start
                    // against r's end.
                    int s2e=this.InclusiveStart.CompareTo(r.ExclusiveEnd);
                    if (s2e==0)
                        return MessageKind.Unknown;
                    else if (s2e>0)
                        return MessageKind.Info;
                    else
                        return MessageKind.Output;
                }
            }
        }

        /// <summary>
        /// Checks to see whether the range encloses another one
        /// </summary>
        /// <param name="r">Range to check</param>
        /// <returns>Whether the range encloses the other one</returns>
        public bool Encloses(SourceRange r) {
            // Also true when the starts are equal and this range ends later, but not for identical
            // ranges.
            return CompareTo(r)==MessageKind.Debug;
        }
        /// <summary>
        /// Arranges start/end in sequential order
        /// </summary>
        /// <returns>corrected range</returns>
        public SourceRange OrderAscending() {
            // Uses < on purpose, so equal ends return the range unchanged.
            if (ExclusiveEnd<InclusiveStart)
                return new SourceRange(ExclusiveEnd,InclusiveStart);
            return this;
        }
        /// <summary>
        /// Computes the delta of the end and the start.
        /// </summary>
        /// <returns>Delta of the end and the start.</returns>
        public CoordinateDelta AsDelta() {
            return ExclusiveEnd-InclusiveStart;
        }

        /// <summary>
        /// Moves given range to a new location but remains of the same physical size.
        /// </summary>
        /// <param name="newStart">The new start of the range.</param>
        /// <returns>The input range shifted to the new location.</returns>
        public SourceRange SameDeltaNewStart(SourceCoordinates newStart) {
            // Keeps the absolute end column on multi-line ranges, not the width of the last line.
            return new SourceRange(newStart,newStart+AsDelta());
        }
    }
}
