/*
 * Turns a printf-style tracepoint format and its argument expressions into an ordered list of
 * variable specs, then uses that list to decode captured trace bytes into values a debugger can
 * show. Tokenize splits the format into literal and specifier tokens, and FromFormat pairs each
 * specifier with the next argument. ReadRecords cuts a byte buffer into size-prefixed blocks and
 * assigns them to Variables by position. RecordedValues answers watch and locals requests from
 * those blocks. ApplyStyle and Deserialize write and read the schema with string-table
 * identifiers, so their field order must match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;
using ZalmeZa.Debugging;
using ZalmeZa.FileFormats.TraceFiles;

public class TracepointSchema:IStyleApplier, ITracepointResolver{
    /// <summary>
    /// A slice of the format string from StartIndex (inclusive) to EndIndex (exclusive); Text is
    /// that substring, and IsSpecifier marks a conversion such as "%d".
    /// </summary>
    public struct FormatToken{
        public readonly int StartIndex, EndIndex;
        public readonly string Text;
        public readonly bool IsSpecifier;
        public FormatToken(int startIndex, int endIndex, string text, bool isSpecifier){StartIndex = startIndex; EndIndex = endIndex; Text = text; IsSpecifier = isSpecifier;}
        /// <summary>
        /// A specifier ending in '*', such as "%*", takes an extra argument that FromFormat skips.
        /// </summary>
        public bool TakesWidthArgument => IsSpecifier && Text.Length > 0 && Text[Text.Length - 1] == '*';
    }
    public enum ValueKind
    {
        Default, Unsigned, Hexadecimal, FloatingPoint, String, Pointer
    }
    public struct VariableSpec
    {
        public string Expression;
        public ValueKind Kind;
        public string Specifier;
        public string Prefix;
        public override string ToString() => Expression + " (" + Specifier + ")";
    }
    /// <summary>
    /// Kept in the order the specifiers appear in the format; ReadRecords matches data blocks to
    /// this array by index.
    /// </summary>
    public readonly VariableSpec[] Variables;
    private readonly string name;
    public string Name => name;
    /// <summary>
    /// A specifier ends at the first of these characters. Because '*' is included, "%*d" ends at
    /// '*' and the "d" becomes literal text.
    /// </summary>
    private static bool IsConversionChar(char ch)
    {
        switch (ch)
        {
            case 'd': case 'i': case 'u': case 'o':
            case 'x': case 'X':
            case 'f': case 'F': case 'e': case 'E': case 'g': case 'G':
            case 'c': case 's': case 'p': case 'n':
            case '*': return true;
            default: return false;
        }
    }
    /// <summary>
    /// Chosen from the last character only, so the specifier must be non-empty. Specifiers from
    /// Tokenize are at least two characters long. 'p' maps to Hexadecimal, while 'c', 'd', 'i' and
    /// 'n' fall through to Default.
    /// </summary>
    private static ValueKind GetValueKind(string specifier)
    {
        var last = specifier[specifier.Length - 1];
        if (last == '*') return ValueKind.Pointer;
        if (last == 's') return ValueKind.String;
        if (last == 'f' || last == 'F' || last == 'e' || last == 'E' || last == 'g' || last == 'G') return ValueKind.FloatingPoint;
        if (last == 'x' || last == 'X' || last == 'p') return ValueKind.Hexadecimal;
        if (last == 'u' || last == 'o') return ValueKind.Unsigned;
        return ValueKind.Default;
    }
    /// <summary>
    /// Example: "x=%d%%y" gives the literal "x=" [0,2), the specifier "%d" [2,4) and the literal
    /// "%%y" [4,7). Doubled percents stay in literal text as written.
    /// </summary>
    public static FormatToken[] Tokenize(string format)
    {
        var tokens = new List<FormatToken>();
        int position = 0;
        while (position < format.Length)
        {
            int percentIndex = format.IndexOf('%', position);
            if (percentIndex == -1) { tokens.Add(new FormatToken(position, format.Length, format.Substring(position), false)); break; }
            if (percentIndex > position) tokens.Add(new FormatToken(position, percentIndex, format.Substring(position, percentIndex - position), false));
            int tokenStart = percentIndex;
            int cursor = percentIndex;
            while (cursor < format.Length && format[cursor] == '%') cursor++;
            // The parity of the run of consecutive '%' decides whether its last '%' starts a
            // specifier.
            int percentCount = cursor - percentIndex;
            // An even run is only escaped percents, so it and the text up to the next '%' form a
            // single literal token.
            if (percentCount % 2 == 0)
            {
                while (cursor < format.Length && format[cursor] != '%') cursor++;
                tokens.Add(new FormatToken(tokenStart, cursor, format.Substring(tokenStart, cursor - tokenStart), false));
                position = cursor;
            }
            else
            {
                // An odd run keeps all but its last '%' as literal text. For example, "%%%d" gives
                // the literal "%%" and then the specifier "%d".
                int literalEnd = percentIndex + percentCount - 1;
                if (literalEnd > tokenStart) tokens.Add(new FormatToken(tokenStart, literalEnd, format.Substring(tokenStart, literalEnd - tokenStart), false));
                int specStart = literalEnd;
                cursor = specStart + 1;
                while (cursor < format.Length && !IsConversionChar(format[cursor])) cursor++;
                // A '%' with no conversion character after it ends tokenizing, and that trailing
                // text produces no token.
                if (cursor >= format.Length) break;
                cursor++;
                tokens.Add(new FormatToken(specStart, cursor, format.Substring(specStart, cursor - specStart), true));
                position = cursor;
            }
        }
        return tokens.ToArray();
    }
    /// <summary>
    /// Each specifier takes arguments in order, and the literal token just before it becomes its
    /// Prefix. For "a=%d b=%s" with ["x","y"], the result is x (Prefix "a=") and y (Prefix " b=").
    /// </summary>
    public static TracepointSchema FromFormat(string format, string[] arguments, string name = null)
    {
        var variables = new List<VariableSpec>();
        int argIndex = 0;
        string prefix = null;
        foreach (var token in Tokenize(format))
        {
            // Only the latest literal is kept. In "a%%b%d", the prefix of "%d" is "%%b". A
            // specifier directly after another gets a null prefix.
            if (!token.IsSpecifier) prefix = token.Text;
            else
            {
                var kind = GetValueKind(token.Text);
                if (token.TakesWidthArgument) argIndex++;
                // When there are fewer arguments than specifiers, the expression is empty, and
                // RecordedValues will not index it.
                string expression = argIndex < arguments.Length ? arguments[argIndex++] : "";
                variables.Add(new VariableSpec{Expression = expression, Prefix = prefix, Kind = kind, Specifier = token.Text});
                prefix = null;
            }
        }
        return new TracepointSchema(variables.ToArray(), name);
    }
    public TracepointSchema(VariableSpec[] variables, string name){Variables = variables; this.name = name;}
    public class RecordedValue
    {
        public readonly VariableSpec Spec;
        public readonly ByteReader Data;
        public RecordedValue(VariableSpec spec, ByteReader data){Spec = spec; Data = data;}
        public override string ToString() => Spec.ToString();
        /// <summary>
        /// Reads the block's remaining bytes to pick a size. Strings and pointers use the whole
        /// block, and scalars are decoded with BitConverter in machine byte order.
        /// </summary>
        public IValueFormatter ToValueNode()
        {
            var reader = Data;
            if (Spec.Kind == ValueKind.String) return new StringValue(reader.ReadFixedString(reader.Remaining), TraceEventFlags.None);
            if (Spec.Kind == ValueKind.Pointer) return new ByteArrayValue(reader.ReadBytes(reader.Remaining), TraceEventFlags.None);
            int size = reader.Remaining;
            ScalarValue scalar = null;
            // Only 4-byte and 8-byte floats are decoded. Any other size leaves scalar null, so the
            // method returns null.
            if (Spec.Kind == ValueKind.FloatingPoint)
            {
                if (size == 4) scalar = ScalarValue.FromSingle(BitConverter.ToSingle(reader.ReadBytes(4), 0));
                else if (size == 8) scalar = ScalarValue.FromDouble(BitConverter.ToDouble(reader.ReadBytes(8), 0));
            }
            else
            {
                // Only Default is signed. Unsigned, Hexadecimal (including "%p") and other
                // non-float kinds are read as unsigned.
                bool isSigned = Spec.Kind == ValueKind.Default;
                int bits = size * 8;
                ulong raw = 0;
                // For sizes other than 1, 2, 4 or 8, raw stays 0 while bits is still size*8. For
                // example, a 3-byte block gives 0 with 24 bits.
                switch (size)
                {
                    case 1: raw = reader.ReadByte(); break;
                    case 2: raw = BitConverter.ToUInt16(reader.ReadBytes(2), 0); break;
                    case 4: raw = BitConverter.ToUInt32(reader.ReadBytes(4), 0); break;
                    case 8: raw = BitConverter.ToUInt64(reader.ReadBytes(8), 0); break;
                }
                // Hex display depends on the specifier text ending in x or X, not on Kind. So "%p"
                // gets the Hexadecimal kind but no hex flag.
                scalar = ScalarValue.CreateInteger(raw, bits, isSigned, Spec.Specifier?.ToLower()?.EndsWith("x") ?? false);
            }
            if (scalar == null) return null;
            return new WrappedScalarValue(scalar, TraceEventFlags.None);
        }
    }
    /// <summary>
    /// Holds the blocks decoded for one hit, plus any error that cut decoding short. It serves
    /// expression lookups and the locals list.
    /// </summary>
    public class RecordedValues:IEvaluator
    {
        public readonly RecordedValue[] Records;
        public readonly Exception Error;
        readonly Dictionary<string, RecordedValue> recordsByExpression;
        public RecordedValues(RecordedValue[] records, Exception error)
        {
            Records = records; Error = error;
            recordsByExpression = new Dictionary<string, RecordedValue>();
            // Records with an empty expression are not indexed. If two records share an
            // expression, the later one replaces the earlier.
            foreach (var record in records ?? new RecordedValue[0]) if (!string.IsNullOrEmpty(record.Spec.Expression)) recordsByExpression[record.Spec.Expression] = record;
        }
        /// <summary>
        /// A hit whose value decodes to non-null is returned as a value result. A miss or an
        /// undecodable value falls through to the error result below.
        /// </summary>
        public IDebugNode Evaluate(WatchExpressionRequest request, PermissionFlags flags)
        {
            RecordedValue record;
            if (recordsByExpression.TryGetValue(request.Expression ?? "", out record))
            {
                var value = record.ToValueNode();
                if (value != null) return new ExpressionErrorResult(request.UserFriendlyExpression, value);
            }
            return new ExpressionErrorResult(request.UserFriendlyExpression, request.Expression + " was not recorded at this point", null, TraceEventFlags.Return);
        }
        /// <summary>
        /// Only an empty batch is answered. It lists every record whose value decodes, named by its
        /// format prefix.
        /// </summary>
        public IResultTask<IDebugNode[]> GetLocals(WatchBatch batch)
        {
            if (batch is WatchBatch.EmptyWatchBatch)
            {
                var nodes = new List<IDebugNode>();
                foreach (var record in Records ?? new RecordedValue[0])
                {
                    var value = record.ToValueNode();
                    if (value != null) nodes.Add(new AnnotatedWatchResult(record.Spec.Expression, value){ Name = record.Spec.Prefix});
                }
                return new CompletedTask<IDebugNode[]>(nodes.ToArray());
            }
            return null;
        }
        public TraceCodec.ExpressionSnapshot[] GetVariables()
        {
            StubHelper.Unfinished("Think of a clean way to do this");
            return null;
        }
    }
    /// <summary>
    /// Each block starts with a marker byte. 0xff ends the data, 0xf0 is followed by an Int32 size,
    /// and any other value is itself the size. With expectEofMarker set, the buffer must end with
    /// 0xff, and bytes after it are left unread. Without it, the buffer end stops reading and 0xff
    /// is an error. Example: [02 AA BB FF] with the marker expected gives one 2-byte record.
    /// </summary>
    public RecordedValues ReadRecords(ref ByteReader reader, bool expectEofMarker)
    {
        var records = new List<RecordedValue>();
        Exception error = null;
        try
        {
            while (true)
            {
                if (reader.Remaining == 0)
                {
                    if (!expectEofMarker) break;
                    throw new InvalidDataException("Unexpected end of buffer: expected EOF marker.");
                }
                var marker = reader.ReadByte();
                if (marker == 0xff)
                {
                    if (expectEofMarker) break;
                    throw new InvalidDataException("Unexpected EOF marker.");
                }
                int blockSize;
                if (marker == 0xf0) blockSize = reader.ReadInt32();
                else blockSize = marker;
                // Checked before the sub-reader is taken, so a block cannot extend past the
                // buffer.
                if (blockSize > reader.Remaining) throw new InvalidDataException($"Name block size {blockSize} exceeds remaining buffer length {reader.Remaining}.");
                var data = reader.ReadSubReader(blockSize);
                var index = records.Count;
                // More blocks than schema variables is an error, but fewer is accepted.
                if (index >= Variables.Length) throw new InvalidDataException($"The trace data contains more variables than the schema defines ({Variables.Length} variable(s) expected).");
                var spec = Variables[index];
                records.Add(new RecordedValue(spec, data));
            }
        }
        catch (Exception ex) { error = ex; }
        // Any failure, including ones thrown by the reader, is captured rather than rethrown, and
        // the records read before it are still returned.
        return new RecordedValues(records.ToArray(), error);
    }

    /// <summary>
    /// Reads without an EOF marker, so the rest of the reader is consumed. The file index is -1
    /// when the tracepoint has no source file object.
    /// </summary>
    public DebugEventWithVariables ResolveTracepoint(IStoredPhysicalTracepoint tracepoint, ref ByteReader reader, IBindingResolver resolver)
    {
        var values = ReadRecords(ref reader, false);
        return new DebugEventWithVariables(new TraceCodec.ThreadsReport(tracepoint.SourceLocation, tracepoint.SourceFileObject?.Index ?? -1, Name), new RecordedValueSource(values));
    }
    class RecordedValueSource: IDocumentLocator
    {
        private readonly RecordedValues values;
        public RecordedValueSource(RecordedValues values) { this.values = values; }
        /// <summary>
        /// Both arguments are ignored, and every location resolves to the same recorded values.
        /// </summary>
        public IEvaluator Locate(int first, int second) => values;
        public ThreadFrameLabel? FindKey(ExpressionSnapshotID id){ StubHelper.Unfinished("figure out"); return null; }
    }
    /// <summary>
    /// Writes a leading byte of 1, then the name identifier, the variable count, and four Int32
    /// values per variable: expression, kind, specifier and prefix.
    /// </summary>
    public void ApplyStyle(PrimitiveWriter writer, IStringTableWriter lookup)
    {
        writer.WriteByte(1);
        writer.WriteInt32(lookup.GetIdentifier(name));
        writer.WriteInt32(Variables.Length);
        foreach (var variable in Variables)
        {
            writer.WriteInt32(lookup.GetIdentifier(variable.Expression));
            writer.WriteInt32((int)variable.Kind);
            writer.WriteInt32(lookup.GetIdentifier(variable.Specifier));
            writer.WriteInt32(lookup.GetIdentifier(variable.Prefix));
        }
    }
    /// <summary>
    /// Starts at the name identifier, so the cursor must already be past the leading byte that
    /// ApplyStyle writes. The fields are read in the same order they are written.
    /// </summary>
    public static TracepointSchema Deserialize(ref BinaryCursor cursor, ProviderAdapters.EncodedTextReader strings)
    {
        var schemaName = strings.ReadString(cursor.ReadInt32());
        var count = cursor.ReadInt32();
        var variables = new VariableSpec[count];
        for (int i = 0; i < count; i++)
            variables[i] = new VariableSpec { Expression = strings.ReadString(cursor.ReadInt32()), Kind = (ValueKind)cursor.ReadInt32(), Specifier = strings.ReadString(cursor.ReadInt32()), Prefix = strings.ReadString(cursor.ReadInt32()) };
        return new TracepointSchema(variables, schemaName);
    }
    /// <summary>
    /// Returns null when parsing fails or yields no format text. Otherwise the parsed format and
    /// argument texts go to FromFormat.
    /// </summary>
    public static TracepointSchema FromExpressions(System.Collections.Generic.IEnumerable<string> expressions, string name, ILogger2 logger)
    {
        var tracepoint = Tracepoint.Parse(expressions, 0, logger);
        if (tracepoint == null) return null;
        var format = tracepoint.FormatText;
        if (format == null)
        {
            if (logger != null && logger.IsVerbose)
                logger.Write("Finished parsing. format = null", PrintFlags.None);
            return null;
        }
        var arguments = tracepoint.ArgumentTexts;
        if (logger != null && logger.IsVerbose)
            logger.Write($"Finished parsing. format = {format}, # expressions = {arguments.Length}", PrintFlags.None);
        return FromFormat(format, arguments, name);
    }
    /// <summary>
    /// Splits on "-&gt;". For example, "a-&gt;b-&gt;c" gives ["a","b","c"]. Null or empty text
    /// gives null when nullIfEmpty is set, and otherwise a one-element array holding "".
    /// </summary>
    public static string[] SplitSegments(string text, bool nullIfEmpty = false)
    {
        if (string.IsNullOrEmpty(text) & nullIfEmpty) return null;
        if (string.IsNullOrEmpty(text)) return new[] { text ?? "" };
        return text.Split(new[] { "->" }, StringSplitOptions.None);
    }
    /// <summary>
    /// The inverse of SplitSegments, except that a null or empty array gives null rather than "".
    /// </summary>
    public static string JoinSegments(string[] segments)
    {
        if (segments.IsNullOrEmpty()) return null;
        return string.Join("->", segments);
    }
}
/// <summary>
/// Adds a settable display name to a watch result. GetLocals uses it to carry each record's format
/// prefix.
/// </summary>
public class AnnotatedWatchResult: ExpressionErrorResult, INamedValue
{
    string name;
    public string Name { set { name = value; } get => name; }
    public AnnotatedWatchResult(string expression, string error, Enum status = null, TraceEventFlags flags = TraceEventFlags.None):base(expression, error, status, flags){}
    public AnnotatedWatchResult(string expression, IValueFormatter value, IDebugNode[] children = null):base(expression, value, children){}
}
