/*
 * Parses a tracepoint macro call out of a few lines of C-style source and produces text edits that
 * rename it, change its condition, add or remove logged expressions, or delete it. Parse feeds
 * Tokenize, which lazily turns up to ten lines into positioned tokens, into SeparateTracepoint.
 * SeparateTracepoint walks those tokens once, tracking bracket depth, and hands each top-level
 * argument and comma to a ParseResult, which sorts them into name, condition, format and trailing
 * arguments. The Tracepoint built from that result keeps the segments with their source ranges.
 * Every edit method computes its ranges from those original coordinates and leaves the object
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;
using MeldeTia.Tools;

public class Tracepoint : ISourceIndex
{
    /// <summary>
    /// Every keyword, bracket, comma and argument segment in source order, without whitespace or
    /// comments. It always starts with the keyword, since Parse returns null when there is none;
    /// ToString and GetAll read it.
    /// </summary>
    public readonly Segment[] WholeTracepoint;
    public readonly Segment KeywordSegment;
    public readonly Segment OpenBracketSegment;
    public readonly Segment CloseBracketSegment;
    public readonly Segment NameSegment;
    public readonly Segment ConditionSegment;
    public readonly Segment FormatSegment;
    /// <summary>
    /// Only the arguments after the format string, since the name, condition and format are held
    /// separately. Index 0 here is the first logged expression, and the indices used by TryGetIndex
    /// and FindById count from it.
    /// </summary>
    public readonly ArgumentSegment[] Arguments;
    /// <summary>
    /// Set when code other than a semicolon or comment follows the closing bracket on its line;
    /// GetAll refuses to delete whole lines in that case.
    /// </summary>
    private readonly bool _continuedLine;

    /// <summary>
    /// FindByName compares against this text; it is null when the call has too few arguments to
    /// have a condition.
    /// </summary>
    public string IndexName => ConditionSegment?.Text;

    public string FormatText
    {
        get
        {
            if (FormatSegment == null)
                return null;
            string s = FormatSegment.Text;
            // Strips one pair of surrounding quotes, so the literal "x=%d" becomes x=%d. A text
            // shorter than two characters, or one not quoted at both ends, is returned unchanged.
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                return s.Substring(1, s.Length - 2);
            return s;
        }
    }

    /// <summary>
    /// Builds a new array on each read, which is why TryGetIndex holds it in a local before
    /// looping.
    /// </summary>
    public string[] ArgumentTexts => Arguments.Select(a => a.Text).ToArray();

    /// <summary>
    /// The segment list and argument list are turned into arrays here, so the Tracepoint does not
    /// share the ParseResult's lists.
    /// </summary>
    private Tracepoint(ref ParseResult result, bool continuedLine)
    {
        WholeTracepoint = result.Segments.ToArray();
        _continuedLine = continuedLine;
        KeywordSegment = result.Keyword;
        OpenBracketSegment = result.OpenBracket;
        CloseBracketSegment = result.CloseBracket;
        NameSegment = result.NameSegment;
        ConditionSegment = result.ConditionSegment;
        FormatSegment = result.FormatSegment;
        Arguments = result.Arguments.ToArray();
    }

    /// <summary>
    /// Returns one edit replacing the condition text, or no edits when the text already matches
    /// exactly; a change only in spacing still yields an edit. It throws only when there is no
    /// condition and newCondition is not null, because then IndexName is null and cannot match.
    /// </summary>
    public TextEdit[] FindByName(string newCondition)
    {
        if (newCondition == IndexName)
            return new TextEdit[0];
        if (ConditionSegment == null)
            throw new InvalidOperationException("Cannot find condition expression to edit");
        return new[] { new TextEdit(ConditionSegment.Range, newCondition, LineBreakHandling.MatchStartLine) };
    }

    //Ignore spaces and tabs
    private static string StandardizeString(string text)
    {
        // Null maps to an empty string, so callers need no null check; newlines and other
        // characters are kept.
        if (text == null)
            return "";
        return text.Replace(" ", "").Replace("\t", "");
    }

    /// <summary>
    /// Finds the first trailing argument whose text equals the given text once spaces and tabs are
    /// dropped from both. For example, "a + b" matches an argument written a+b. Returns false with
    /// index -1 when nothing matches.
    /// </summary>
    public bool TryGetIndex(string text, out int index)
    {
        string standardized = StandardizeString(text);
        string[] argumentTexts = ArgumentTexts;
        for (int i = 0; i < argumentTexts.Length; i++)
        {
            if (StandardizeString(argumentTexts[i]) == standardized)
            {
                index = i;
                return true;
            }
        }
        index = -1;
        return false;
    }

    /// <summary>
    /// Arguments that differ only in spaces or tabs yield the same key, so the set can hold fewer
    /// entries than Arguments.
    /// </summary>
    public HashSet<string> GetKeys()
    {
        var hashes = new HashSet<string>();
        foreach (string argumentText in ArgumentTexts)
            hashes.Add(StandardizeString(argumentText));
        return hashes;
    }

    /// <summary>
    /// Adds one logged expression per link. Each link's Label goes after the last argument, and a
    /// specifier goes into the format string: %Name when the target is an INamedItem, otherwise %d.
    /// Returns the edits together with the range of each new specifier's text after its percent
    /// sign.
    /// </summary>
    public AddExpressionsResult Lookup(SourceLink[] links)
    {
        if (links == null || links.Length == 0)
            return new AddExpressionsResult(new TextEdit[0], new SourceRange[0]);

        // For labels x and y this gives ", x, y"; the leading comma separates them from the
        // argument before.
        string appendedArguments = ", " + string.Join(", ", links.Select(l => l.Label).ToArray());
        SourceCoordinates insertionPoint;
        int offset = 0;
        if (FormatSegment == null)
        {
            if (ConditionSegment == null || CloseBracketSegment == null)
                throw new InvalidOperationException("Cannot find condition or brackets in empty tracepoint.");
            // With no format string, the new text goes right after the condition and begins with a
            // comma, a space and an opening quote. That puts the first specifier three characters
            // in.
            insertionPoint = ConditionSegment.Range.ExclusiveEnd;
            offset += 3;
        }
        else
        {
            // One character back from the format's end is just inside its closing quote, so new
            // specifiers follow the existing format text.
            insertionPoint = FormatSegment.Range.ExclusiveEnd.WithCharDelta(-1);
        }

        var sb = new StringBuilder();
        var specifierRanges = new List<SourceRange>();
        for (int i = 0; i < links.Length; i++)
        {
            // Specifiers are joined with no separator, so two unnamed links give %d%d.
            string specifier = "%" + ((links[i].Target as INamedItem)?.Name ?? "d");
            // The range skips the percent sign and covers the rest of the specifier where it will
            // sit after insertion. For example, with no format string and a condition ending at
            // column 20, a first %d puts % at 23 and d at 24, giving 24 to 25. A second %d then
            // gives 26 to 27.
            specifierRanges.Add(new SourceRange(insertionPoint.WithCharDelta(offset + 1), insertionPoint.WithCharDelta(offset + specifier.Length)));
            sb.Append(specifier);
            offset += specifier.Length;
        }

        TextEdit[] edits;
        if (FormatSegment == null)
        {
            // A single insertion after the condition: comma, the quoted new format string, then
            // the new arguments.
            edits = new[] { new TextEdit(SourceRange.MakeEmpty(insertionPoint), ", \"" + sb.ToString() + "\"" + appendedArguments, LineBreakHandling.MatchStartLine) };
        }
        else
        {
            // With a format string, two insertions are made, both at positions in the original
            // text. The specifiers go inside the closing quote, and the arguments go before the
            // closing bracket, which lies after the format, so the two edits do not overlap.
            SourceCoordinates closingBracket = CloseBracketSegment.Range.InclusiveStart;
            edits = new[]
            {
                new TextEdit(SourceRange.MakeEmpty(insertionPoint), sb.ToString(), LineBreakHandling.MatchStartLine),
                new TextEdit(SourceRange.MakeEmpty(closingBracket), appendedArguments, LineBreakHandling.MatchStartLine)
            };
        }

        return new AddExpressionsResult(edits, specifierRanges.ToArray());
    }

    /// <summary>
    /// Removes the trailing arguments at the given indices together with their format specifiers.
    /// The whole format string is rewritten in one edit, and each argument is deleted along with a
    /// neighbouring comma. Indices beyond Arguments are skipped for argument edits but still remove
    /// a matching specifier.
    /// </summary>
    public TextEdit[] FindById(params int[] arguments)
    {
        if (arguments.IsNullOrEmpty())
            return new TextEdit[0];
        if (FormatSegment == null)
            throw new InvalidOperationException("Cannot delete arguments from a tracepoint with no format string.");
        if (CloseBracketSegment == null)
            throw new InvalidOperationException("Cannot find closing bracket.");

        var argSet = new HashSet<int>(arguments);
        // Note that PropagateRemovals may add width-argument indexes to argSet. The loop below
        // walks argSet, so those indexes get argument edits too.
        var specs = TracepointSchema.Tokenize(FormatText ?? "");
        // These are indices into specs, not argument indices: each removed specifier plus the
        // literal text token right before it.
        HashSet<int> removedSpecs = PropagateRemovals(argSet, specs);

        var sb = new StringBuilder();
        for (int i = 0; i < specs.Length; i++)
        {
            if (!removedSpecs.Contains(i))
                sb.Append(specs[i].Text);
        }
        string str = "\"" + sb.ToString() + "\"";
        var output = new List<TextEdit>() { new TextEdit(FormatSegment.Range, str, LineBreakHandling.MatchStartLine) };

        // Walks argSet after PropagateRemovals has grown it, so both arguments consumed by a width
        // specifier are deleted together.
        foreach (int arg in argSet)
        {
            if (arg < 0 || arg >= this.Arguments.Length)
                continue;
            var d = this.Arguments[arg];
            //Don't just remove the argument itself, but also the comma preceding it (or, failing that, the one following it).
            if (d.Value != null)
            {
                // Value is the comma before this argument, so the deleted range runs from that
                // comma to the argument's end; removing b from a, b leaves a.
                var comma = d.Value;
                output.Add(new TextEdit(new SourceRange(comma.Range.InclusiveStart, d.Range.ExclusiveEnd), "", LineBreakHandling.MatchStartLine));
            }
            else if (arg + 1 < this.Arguments.Length && this.Arguments[arg + 1].Value != null)
            {
                var nextComma = this.Arguments[arg + 1].Value;
                output.Add(new TextEdit(new SourceRange(d.Range.InclusiveStart, nextComma.Range.ExclusiveEnd), "", LineBreakHandling.MatchStartLine));
            }
            else
            {
                output.Add(new TextEdit(d.Range, "", LineBreakHandling.MatchStartLine));
            }
        }

        return output.ToArray();
    }

    /// <summary>
    /// Maps argument indices onto format tokens. A running counter gives each specifier the
    /// argument index it consumes, and a specifier that takes a width argument consumes two
    /// consecutive indices. With tokens [text, width specifier, text, specifier] and input {2}, the
    /// width specifier covers 0 and 1 and the last specifier covers 2, so tokens 3 and 2 are
    /// returned. With input {0}, tokens 1 and 0 are returned and 1 is added to input.
    /// </summary>
    private static HashSet<int> PropagateRemovals(HashSet<int> input, TracepointSchema.FormatToken[] specs)
    {
        var output = new HashSet<int>();

        int format = 0;
        for (int i = 0; i < specs.Length; i++)
        {
            var spec = specs[i];
            if (spec.IsSpecifier)
            {
                bool isRemove = input.Contains(format);

                if (spec.TakesWidthArgument)
                    isRemove |= input.Contains(++format); //Remove both the width and the data

                if (isRemove)
                {
                    // Input is FindById's argSet, so adding both indices makes the caller delete
                    // both arguments when only one was asked for.
                    if (spec.TakesWidthArgument)
                    {
                        input.Add(format);
                        input.Add(format - 1);
                    }
                    output.Add(i);

                    //Also remove the text directly preceding the specifier
                    if (i > 0 && !specs[i - 1].IsSpecifier)
                        output.Add(i - 1);
                }
                // Literal text tokens never advance the counter; only specifiers do.
                format++;
            }
        }
        return output;
    }

    /// <summary>
    /// Joins segment texts without the whitespace and comments dropped while parsing, so
    /// GIGATRACEPOINT ( "n" , x ) becomes GIGATRACEPOINT("n",x).
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var s in WholeTracepoint)
            sb.Append(s.Text);
        return sb.ToString();
    }

    /// <summary>
    /// Yields tokens lazily, line by line, numbering lines from the given line. It stops after
    /// suggestedMaxContinuationLines lines, and because it is an iterator, lines after the point
    /// where the consumer stops reading are never tokenized.
    /// </summary>
    private static IEnumerable<PositionedToken> Tokenize(IEnumerable<string> document, int line, int suggestedMaxContinuationLines, ILogger2 logger)
    {
        CStyleTokenizer fTokenizer = new CStyleTokenizer(null, null, false);
        // Passed by ref on every call, so the tokenizer's type state carries from one line into
        // the next.
        CStyleTokenizer.TokenType fPreviousType = CStyleTokenizer.TokenType.Whitespace;
        int firstLine = 0, documentLine = line;
        string lineOfText;
        CStyleTokenizer.Token[] array;
        using (var lines = document.GetEnumerator())
        {
            while (lines.MoveNext())
            {
                lineOfText = lines.Current;
                // The check comes before tokenizing, so a limit of 10 reads exactly ten lines.
                if (firstLine >= suggestedMaxContinuationLines)
                    yield break;

                if (firstLine == 0 && logger != null && logger.IsVerbose)
                    logger.Write("First Line: " + lineOfText, PrintFlags.None);
                array = fTokenizer.Tokenize(lineOfText, ref fPreviousType, 0);
                for (var j = 0; j < array.Length; j++)
                {
                    var token = array[j];
                    yield return new PositionedToken(token, token.GetText(lineOfText), documentLine);
                }
                firstLine++;
                documentLine++;
            }
        }
    }

    /// <summary>
    /// Walks the tokens once as a small state machine: keyword, then an opening bracket, then
    /// arguments until the bracket that closes it, then a scan of the rest of that line. Any
    /// unexpected token before the argument list ends the walk and returns what was built so far. A
    /// keyword without a following bracket therefore yields a result with only the keyword, and a
    /// missing closing bracket leaves CloseBracket null.
    /// </summary>
    private static ParseResult SeparateTracepoint(IEnumerable<PositionedToken> tokens, out bool sawCodeAfterTracepoint)
    {
        var result = default(ParseResult);
        sawCodeAfterTracepoint = false;
        bool isOpenBracketFound = false;
        bool isTracePointStreamComplete = false;
        int bracketLevel = 0;
        int endLineNumber = -1;
        var tb = default(TextAccumulator);
        Segment lastComma = null;
        foreach (var t in tokens)
        {
            if (isTracePointStreamComplete)
            {
                // Only tokens on the closing bracket's line matter; the first token on a later
                // line ends the scan.
                if (t.LineNumber > endLineNumber)
                    break;

                // A trailing semicolon, whitespace or a comment is not counted as other code, so
                // GIGATRACEPOINT(...); alone on a line can still be deleted whole.
                if (t.Type != CStyleTokenizer.TokenType.Whitespace && t.Type != CStyleTokenizer.TokenType.Comment && t.Text != ";")
                    sawCodeAfterTracepoint = true; //Some sort of code after the tracepoint command
                continue;
            }

            // Whitespace and comments are dropped here, so argument texts and ranges are built
            // from code tokens only.
            if (t.Type == CStyleTokenizer.TokenType.Whitespace || t.Type == CStyleTokenizer.TokenType.Comment)
                continue;

            var srcBegin = new SourceCoordinates(t.LineNumber, t.Token.StartPosition);
            var srcEnd = new SourceCoordinates(t.LineNumber, t.Token.StartPosition + t.Text.Length);
            var range = new SourceRange(srcBegin, srcEnd);
            if (!result.HasKeyword)
            {
                // The first code token must be a recognised keyword; otherwise the result stays
                // default and Parse returns null.
                if (t.Type != CStyleTokenizer.TokenType.Identifier)
                    break;

                bool hasName;
                if (!TracepointNames.TryParseName(t.Text, out hasName))
                    break;

                // Replaces the default result, and its name flag decides in AddArgument whether
                // the first argument is a name.
                result = new ParseResult(new Segment(range, t.Text, SegmentKind.Keyword), hasName);
                continue;
            }

            if (!isOpenBracketFound)
            {
                if (t.Type != CStyleTokenizer.TokenType.Bracket || t.Text != "(")
                    break;

                var tok = new Segment(range, t.Text, SegmentKind.OpenBracket);
                result.OpenBracket = tok;
                result.AddSegment(tok);
                isOpenBracketFound = true;
                // Depth 1 is inside the tracepoint's own parentheses, and commas split arguments
                // only at that depth.
                bracketLevel = 1;
                continue;
            }

            if (t.Type == CStyleTokenizer.TokenType.Bracket)
            {
                // Any opening or closing bracket changes the depth, and brackets inside an
                // argument stay part of its text, so f(a, b) stays one argument.
                if (CStyleTokenizer.IsStartingBracket(t.Text[0]))
                {
                    bracketLevel++;
                    tb.Append(t.Text, srcBegin, srcEnd);
                }
                else
                {
                    bracketLevel--;
                    if (bracketLevel == 0)
                    {
                        //End of whole tracepoint
                        if (tb.HasText)
                            result.AddArgument(tb.Build(SegmentKind.Argument, lastComma));
                        var tok2 = new Segment(range, t.Text, SegmentKind.CloseBracket);
                        result.CloseBracket = tok2;
                        result.AddSegment(tok2);
                        endLineNumber = t.LineNumber;
                        isTracePointStreamComplete = true;
                    }
                    else
                    {
                        tb.Append(t.Text, srcBegin, srcEnd);
                    }
                }
            }
            else
            {
                // A top-level comma closes the pending argument and is recorded itself, becoming
                // the preceding comma of the next argument. Empty arguments, as in a,,b, produce
                // no segment.
                if (bracketLevel == 1 && t.Type == CStyleTokenizer.TokenType.Operator && t.Text == ",")
                {
                    if (tb.HasText)
                        result.AddArgument(tb.Build(SegmentKind.Argument, lastComma));

                    lastComma = new Segment(range, t.Text, SegmentKind.Comma);
                    result.AddArgument(lastComma);
                }
                else
                {
                    tb.Append(t.Text, srcBegin, srcEnd);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null when the first code token is not a tracepoint keyword. Otherwise it returns a
    /// Tracepoint even for an incomplete call, in which case some segments are null.
    /// </summary>
    public static Tracepoint Parse(IEnumerable<string> document, int line, ILogger2 logger)
    {
        ParseResult command;
        bool sawCodeAfterTracepoint;
        // The first string in document is numbered line, and every later line counts up from it.
        command = SeparateTracepoint(Tokenize(document, line, 10, logger), out sawCodeAfterTracepoint);
        if (!command.HasKeyword)
            return null;

        return new Tracepoint(ref command, sawCodeAfterTracepoint);
    }

    public static bool IsTracepointName(string text)
    {
        bool hasName;
        return TracepointNames.TryParseName(text, out hasName);
    }

    public TextEdit[] GetAll()
    {
        if (_continuedLine)
            throw new InvalidOperationException("Cannot delete tracepoint because the line contains other code.");

        int beginLine = WholeTracepoint[0].Range.InclusiveStart.Line;
        int endLine = WholeTracepoint[WholeTracepoint.Length - 1].Range.ExclusiveEnd.Line;
        var oldRange = new SourceRange(new SourceCoordinates(beginLine, 0), new SourceCoordinates(endLine + 1, 0));
        return new[] { new TextEdit(oldRange, "", LineBreakHandling.MatchStartLine) };
    }

    /// <summary>
    /// Sets or removes the name. A null or empty newName switches to the QuotedPrefix form by
    /// replacing everything from the keyword up to the condition, which drops the keyword, any
    /// number after it, the bracket, the name and its comma. A non-empty name replaces the existing
    /// name, or, when there is none, rewrites the same span to the BarePrefix form with the name
    /// first. newName is wrapped in quotes as given.
    /// </summary>
    public TextEdit[] FindByPath(string newName)
    {
        if (string.IsNullOrEmpty(newName))
        {
            if (NameSegment == null)
                return new TextEdit[0];
            if (ConditionSegment == null)
                throw new InvalidOperationException("Cannot find separator after name token.");

            var newTok = new TextEdit(new SourceRange(KeywordSegment.Range.InclusiveStart, ConditionSegment.Range.InclusiveStart), TracepointNames.QuotedPrefix + "(", LineBreakHandling.MatchStartLine);
            return new[] { newTok };
        }
        else
        {
            string str = "\"" + newName + "\"";
            if (NameSegment != null)
                return new[] { new TextEdit(NameSegment.Range, str, LineBreakHandling.MatchStartLine) };
            if (ConditionSegment == null)
                throw new InvalidOperationException("Cannot find condition range to insert name before.");
            var t2 = new TextEdit(new SourceRange(KeywordSegment.Range.InclusiveStart, ConditionSegment.Range.InclusiveStart), TracepointNames.BarePrefix + "(" + str + ", ", LineBreakHandling.MatchStartLine);
            return new[] { t2 };
        }
    }

    /// <summary>
    /// A keyword is either a prefix alone or a prefix followed by text Int32.TryParse accepts, such
    /// as GIGATRACEPOINT2. QuotedPrefix marks calls without a name argument, and BarePrefix marks
    /// calls with one.
    /// </summary>
    public static class TracepointNames
    {
        public const string QuotedPrefix = "QGIGATRACEPOINT";
        public const string BarePrefix = "GIGATRACEPOINT";

        public static bool TryParseName(string tokenText, out bool hasName)
        {
            int extraTokens;

            if (tokenText.StartsWith(QuotedPrefix))
            {
                int index = QuotedPrefix.Length;
                if (index == tokenText.Length || Int32.TryParse(tokenText.Substring(index), out extraTokens))
                {
                    hasName = false;
                    return true;
                }
            }

            // QuotedPrefix does not start with BarePrefix, so a QuotedPrefix keyword whose suffix
            // fails to parse is rejected here as well.
            if (tokenText.StartsWith(BarePrefix))
            {
                int index = BarePrefix.Length;
                if (index == tokenText.Length || Int32.TryParse(tokenText.Substring(index), out extraTokens))
                {
                    hasName = true;
                    return true;
                }
            }

            hasName = false;
            return false;
        }
    }

    public class Segment
    {
        public readonly SourceRange Range;
        public readonly string Text;
        public readonly SegmentKind Kind;

        public Segment(SourceRange range, string text, SegmentKind kind)
        {
            Range = range;
            Text = text;
            Kind = kind;
        }

        public override string ToString() => Text;
    }

    public class ArgumentSegment : Segment
    {
        /// <summary>
        /// This is the comma before this argument in the source, or null for the first argument;
        /// FindById deletes it along with the argument.
        /// </summary>
        public readonly Segment Value;
        public ArgumentSegment(SourceRange range, string text, Segment comma) : base(range, text, SegmentKind.Argument)
        {
            Value = comma;
        }
    }

    /// <summary>
    /// Equality and hashing compare the token, text and line together, and ToString prints them
    /// under the label TokenWithText.
    /// </summary>
    private struct PositionedToken : IEquatable<PositionedToken>
    {
        private CStyleTokenizer.Token _token;
        private string _text;
        private int _line;

        public PositionedToken(CStyleTokenizer.Token tok, string text, int line)
        {
            _token = tok;
            _text = text;
            _line = line;
        }

        public CStyleTokenizer.Token Token { get { return _token; } set { _token = value; } }
        public string Text { get { return _text; } set { _text = value; } }
        public int LineNumber { get { return _line; } set { _line = value; } }

        public CStyleTokenizer.TokenType Type { get { return Token.Type; } }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("TokenWithText");
            sb.Append(" { ");
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private bool PrintMembers(StringBuilder stringBuilder)
        {
            stringBuilder.Append("Token = ");
            stringBuilder.Append(this.Token.ToString());
            stringBuilder.Append(", Text = ");
            stringBuilder.Append((object)this.Text);
            stringBuilder.Append(", LineNumber = ");
            stringBuilder.Append(this.LineNumber.ToString());
            stringBuilder.Append(", Type = ");
            stringBuilder.Append(this.Type.ToString());
            return true;
        }
        public static bool operator !=(PositionedToken left, PositionedToken right) => !(left == right);
        public static bool operator ==(PositionedToken left, PositionedToken right) => left.Equals(right);

        public override int GetHashCode() { return (((EqualityComparer<CStyleTokenizer.Token>.Default.GetHashCode(_token) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_text)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(_line); }

        public override bool Equals(object obj) { return obj is PositionedToken && Equals((PositionedToken)obj); }

        public bool Equals(PositionedToken other) { return EqualityComparer<CStyleTokenizer.Token>.Default.Equals(_token, other._token) && EqualityComparer<string>.Default.Equals(_text, other._text) && EqualityComparer<int>.Default.Equals(_line, other._line); }

        public void Deconstruct(out CStyleTokenizer.Token token, out string text, out int line)
        {
            token = this.Token;
            text = this.Text;
            line = this.LineNumber;
        }
    }

    /// <summary>
    /// Collects the consecutive code tokens of one argument. Its range runs from the first appended
    /// token's start to the last one's end, possibly across lines. SeparateTracepoint keeps it in a
    /// single local, so each call changes that one value.
    /// </summary>
    private struct TextAccumulator
    {
        StringBuilder _sb;
        SourceCoordinates _start;
        SourceCoordinates _end;
        public bool HasText => _sb != null && _sb.Length > 0;

        public void Append(string text, SourceCoordinates start, SourceCoordinates end)
        {
            if (_sb == null)
                _sb = new StringBuilder();
            // The start is recorded only on the first append after a Build, because Build resets
            // the length to 0.
            if (_sb.Length == 0)
                _start = start;
            _sb.Append(text);
            _end = end;
        }

        /// <summary>
        /// Callers check HasText first. The StringBuilder is kept and emptied for reuse, and the
        /// Argument kind yields an ArgumentSegment carrying the comma.
        /// </summary>
        public Segment Build(SegmentKind kind, Segment comma = null)
        {
            SourceRange srcRange = new SourceRange(_start, _end);
            string text = _sb.ToString();
            _sb.Length = 0;
            _start = SourceCoordinates.Invalid;
            _end = SourceCoordinates.Invalid;
            if (kind == SegmentKind.Argument)
                return new ArgumentSegment(srcRange, text, comma);
            else
                return new Segment(srcRange, text, kind);
        }
    }

    /// <summary>
    /// Held by value: SeparateTracepoint keeps it in a local, and Tracepoint's constructor takes it
    /// by ref. A default value has no keyword and no lists.
    /// </summary>
    private struct ParseResult
    {
        private readonly List<Segment> _segments;
        private readonly bool _hasName;
        private bool _formatFound;

        public Segment Keyword;
        public Segment OpenBracket;
        public Segment CloseBracket;
        public Segment NameSegment;
        public Segment ConditionSegment;
        public Segment FormatSegment;
        public List<ArgumentSegment> Arguments;

        public bool HasKeyword => Keyword != null;
        public Segment[] Segments => _segments.ToArray();

        public ParseResult(Segment keyword, bool hasName)
        {
            _segments = new List<Segment>();
            _hasName = hasName;
            _formatFound = false;

            Keyword = keyword;
            OpenBracket = null;
            CloseBracket = null;
            NameSegment = null;
            ConditionSegment = null;
            FormatSegment = null;
            Arguments = new List<ArgumentSegment>();

            _segments.Add(keyword);
        }

        public void AddSegment(Segment segment)
        {
            _segments.Add(segment);
        }

        /// <summary>
        /// Every segment goes into the segment list, and each non-comma segment is then sorted by
        /// arrival. The name comes first if the keyword has one, then the condition, then the
        /// format, and everything after goes into Arguments. With a name, ("n", c, "f", x, y) gives
        /// name "n", condition c, format "f" and arguments x and y.
        /// </summary>
        public void AddArgument(Segment segment)
        {
            _segments.Add(segment);
            if (segment.Kind == SegmentKind.Comma)
                return;

            if (_formatFound)
            {
                // The cast holds because SeparateTracepoint builds every argument with
                // SegmentKind.Argument.
                Arguments.Add((ArgumentSegment)segment);
                return;
            }

            if (_hasName && NameSegment == null)
            {
                NameSegment = segment;
                return;
            }

            if (ConditionSegment == null)
            {
                ConditionSegment = segment;
                return;
            }

            FormatSegment = segment;
            _formatFound = true;
        }
    }

    public enum SegmentKind
    {
        Keyword = 0,
        OpenBracket = 1,
        CloseBracket = 2,
        Text = 3,
        Name = 4,
        Condition = 5,
        Comma = 6,
        Argument = 7,
    }
}
