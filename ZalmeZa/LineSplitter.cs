/*
 * Splits text into lines, treating "\n" and "\r\n" as terminators, and records each line as
 * offsets into the source rather than copying it. EnumerateByteLines works on raw UTF-8 bytes: it
 * skips a byte-order mark and decodes each line into a TextLine. EnumerateTextLines works on a
 * string and yields LineSegment2 offsets. TextBlock2 stores those segments for one string, so
 * lines can be read by index, a line and column pair can be turned into a character Span, and a
 * span can be checked for non-whitespace. Both enumerators are lazy iterators.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using MeldeTia.Text;
using MeldeTia.Tools;
using System.Security.Cryptography;

public struct TextLine
{
    public readonly string Text;
    public readonly int LineNumber;
    /// <summary>
    /// Start and Length are offsets into the byte array, not into Text; Length excludes the
    /// terminator.
    /// </summary>
    public readonly int Start, Length;
    /// <summary>
    /// Holds the index of the line's 0x0A byte, or the content length when the last line has none.
    /// </summary>
    public readonly int NewlineIndex;
    /// <summary>
    /// Set to 2 for "\r\n", 1 for "\n", and 0 for an unterminated last line.
    /// </summary>
    public readonly int TerminatorLength;


    public int End
    {
        get { return Start + Length; }
    }

    internal TextLine(string text, int ln, int begin, int len, int eol, int extraEOL)
    {
        Text = text;
        Length = len;
        Start = begin;
        TerminatorLength = extraEOL;
        LineNumber = ln;
        NewlineIndex = eol;
    }

    /// <summary>
    /// All offsets are -1, so a placeholder points into no buffer.
    /// </summary>
    public static TextLine CreatePlaceholder(string text, int line)
    {
        return new TextLine(text, line, -1, -1, -1, -1);
    }
}

public struct LineSegment2
{
    public readonly int LineNumber;
    public readonly int Start;
    public readonly int Length;
    public readonly int TerminatorLength;

    public int TotalLength
    {
        get { return Length + TerminatorLength; }
    }

    public LineSegment2(int lineNumber, int start, int length, int terminatorLength)
    {
        LineNumber = lineNumber;
        Start = start;
        Length = length;
        TerminatorLength = terminatorLength;
    }

    /// <summary>
    /// With neither flag set, only the content is returned. IncludeTerminator adds the whole
    /// terminator. IncludeCarriageReturn alone adds the terminator and then drops a trailing '\n'.
    /// Example: "ab\r\n" has Start 0, Length 2 and TerminatorLength 2, so end goes to 4; text[3] is
    /// '\n', so end becomes 3 and the result is "ab\r".
    /// </summary>
    public string GetText(string text, AccessMask options)
    {
        int end = Start + Length;
        if ((options & (AccessMask.IncludeCarriageReturn | AccessMask.IncludeTerminator)) != 0)
        {
            end += TerminatorLength;
            if ((options & AccessMask.IncludeTerminator) == 0 && end > Start && end <= text.Length && text[end - 1] == '\n')
                end--;
        }
        return text.Substring(Start, end - Start);
    }

    public string GetTerminator(string text)
    {
        return text.Substring(Start + Length, TerminatorLength);
    }

    /// <summary>
    /// Only the content is checked, so an empty line counts as blank.
    /// </summary>
    public bool IsBlank(string text)
    {
        for (int i = 0; i < Length; i++)
        {
            if (!char.IsWhiteSpace(text[Start + i]))
                return false;
        }
        return true;
    }
}

public class LineSplitter
{
    /// <summary>
    /// A trailing 0x0A does not produce a final empty line, because the loop stops once start
    /// reaches contents.Length.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<TextLine> EnumerateByteLines(byte[] contents)
    {
        int lineIndex = 0;
        int end = Utf8Helper.GetBomLength(contents);
        for (int start = end; start < contents.Length; start = end + 1, lineIndex++)
        {
            int terminators = 0;
            end = contents.IndexOf((byte)0x0A, start, int.MaxValue);
            if (end == -1)
                end = contents.Length;
            else
                terminators = 1;

            int len = end - start;
            // A preceding 0x0D is removed from the content and counted in the terminator through
            // end - start - len + terminators, which gives 2 for "\r\n".
            if (end > 0 && contents[end - 1] == 0x0D)
                len--;

            string text = Encoding.UTF8.GetString(contents, start, len);

            yield return new TextLine(text, lineIndex, start, len, end, end - start - len + terminators);
        }
    }

    /// <summary>
    /// When includeFinalEmpty is set, a zero-length segment at text.Length is added after a
    /// terminated last line, and also for an empty string, because lastLineTerminated starts true.
    /// Example: "a\nb\n" yields (0,0,1,1) and (1,2,1,1), plus (2,4,0,0) with the flag set.
    /// </summary>
    public static IEnumerable<LineSegment2> EnumerateTextLines(string text, bool includeFinalEmpty)
    {
        int lineIndex = 0;
        bool lastLineTerminated = true;
        for (int start = 0; start < text.Length; lineIndex++)
        {
            int terminatorLength = 0;
            int end = text.IndexOf('\n', start);
            if (end == -1)
                end = text.Length;
            else
                terminatorLength = 1;

            int len = end - start;
            // This is the carriage return of "\r\n"; it moves from the content length to the
            // terminator length.
            if (end > 0 && text[end - 1] == 0x0D)
            {
                len--;
                terminatorLength++;
            }
            lastLineTerminated = terminatorLength != 0;
            yield return new LineSegment2(lineIndex, start, len, terminatorLength);
            start = end + 1;
        }
        
        if (includeFinalEmpty && lastLineTerminated)
            yield return new LineSegment2(lineIndex++, text.Length, 0, 0);
    }
}

public struct TextBlock2
{
    public readonly string Text;
    public readonly LineSegment2[] Lines;

    /// <summary>
    /// Copying into an array runs the lazy enumerator once, so later reads by index don't split the
    /// text again.
    /// </summary>
    public TextBlock2(string text, IEnumerable<LineSegment2> ranges)
    {
        Text = text; 
        
        Lines = ranges.ToArray();
    }

    public int LineCount
    {   
        get { return Lines.Length; }
    }

    public static TextBlock2 FromText(string text, bool includeFinalEmpty)
    {
        return new TextBlock2(text, LineSplitter.EnumerateTextLines(text, includeFinalEmpty));
    }

    public IEnumerable<string> GetLineTexts(AccessMask options)
    {
        string text = Text;
        return Lines.Select(l => l.GetText(text, options));
    }

    public override string ToString()
    {
        return string.Format("({0} lines)", Lines.Length);
    }

    public Span GetSpan(int startLine, int startColumn, int endLine, int endColumn)
    {
        if (LineCount == 0)
            return default(Span);

        if (startLine < 0)
            startLine = 0;
        if (startLine >= LineCount)
        {
            startLine = LineCount - 1;
            startColumn = int.MaxValue;
        }

        if (startColumn < 0)
            startColumn = 0;
        if (startColumn >= Lines[startLine].Length)
            startColumn = Lines[startLine].Length;

        if (endLine < 0)
            endLine = 0;
        if (endLine >= LineCount)
        {
            endLine = LineCount - 1;
            endColumn = int.MaxValue;
        }

        if (endColumn < 0)
            endColumn = 0;
        if (endColumn >= Lines[endLine].Length)
            endColumn = Lines[endLine].Length;

        return new Span(Lines[startLine].Start + startColumn, Lines[endLine].Start + endColumn);
    }

    /// <summary>
    /// End is exclusive, and the indexes go straight into Text, so the range must lie within Text,
    /// which spans from GetSpan do.
    /// </summary>
    public bool HasNonWhitespace(Span range)
    {
        for (int j = range.Start; j < range.End; j++)
        {
            if (!char.IsWhiteSpace(Text[j]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A half-open character range [Start, End) in absolute offsets of the block's Text.
    /// </summary>
    public struct Span
    {
        public int Start;
        public int End;

        public Span(int start, int end)
        {
            Start = start;
            End = end;
        }

        public int Length
        {
            get { return End - Start; }
        }
    }
}
