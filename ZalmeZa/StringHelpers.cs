/*
 * Collects static text helpers: splitting at separators, parsing and formatting sizes and counts,
 * expanding brace placeholders through a caller's evaluator, tokenizing command lines, converting
 * hex, and writing files in the line-ending style they already have. Most methods stand alone.
 * ParseUnsigned underlies the suffix parsers, and FormatUnsignedSize calls ApplyUnit once per unit
 * from largest to smallest. The file writers run DetectLineEnding or NormalizeLineEndings before
 * writing, and PluralizeCount borrows FormatBytesTruncated for its short form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using MeldeTia.Tools;
using System.Text.RegularExpressions;

public static class StringHelpers
{
  /// <summary>
  /// Lazily yields every position of ch in text. The step expression finds the match just yielded
  /// again and adds one, so the next search starts past it. For "a,b,c" with ',' it yields 1 and 3,
  /// and a null text throws only once enumeration begins.
  /// </summary>
  public static IEnumerable<int> IndexesOf(string text, char ch)
    {
        for (int i = 0; ; i = text.IndexOf(ch, i) + 1)
        {
            i = text.IndexOf(ch, i);
            if (i == -1)
                break;
          yield return i;
        }
    }

    /// <summary>
    /// Returns what follows the first separator, so "a.b.c" with '.' gives "b.c". A missing
    /// separator gives defaultValue, and null text gives null.
    /// </summary>
    public static string SubstringAfterFirst(string text, char separator, string defaultValue = null)
    {
        if (text == null)
            return null;
        int index = text.IndexOf(separator);
        if (index == -1)
            return defaultValue;
        return text.Substring(index + 1);
    }

    /// <summary>
    /// Splits at the last separator instead, so "a.b.c" gives "c".
    /// </summary>
    public static string SubstringAfterLast(string text, char separator, string defaultValue = null)
    {
        if (text == null)
            return null;
        int index = text.LastIndexOf(separator);
        if (index == -1)
            return defaultValue;
        return text.Substring(index + 1);
    }


    /// <summary>
    /// Returns the part before the first separator, so "a.b.c" gives "a". A missing separator gives
    /// defaultValue.
    /// </summary>
    public static string BeforeFirst(string text, char separator, string defaultValue = null)
    {
        if (text == null)
            return null;
        int index = text.IndexOf(separator);
        if (index == -1)
            return defaultValue;
        return text.Substring(0, index);
    }


    /// <summary>
    /// Returns the part before the last separator, so "a.b.c" gives "a.b".
    /// </summary>
    public static string BeforeLast(string text, char separator, string defaultValue = null)
    {
        if (text == null)
            return null;
        int index = text.LastIndexOf(separator);
        if (index == -1)
            return defaultValue;
        return text.Substring(0, index);
    }

    /// <summary>
    /// Bits combined by FormatUnsignedSize. AllUnits is Kilo, Mega and Giga together (0x02 | 0x04 |
    /// 0x08) and leaves Hex out.
    /// </summary>
    public enum SizeFormatOptions
    {
        None = 0,
        Hex = 0x01,
        Kilo = 0x02,
        Mega = 0x04,
        Giga = 0x08,
        AllUnits = 0x0e,
    }


    /// <summary>
    /// Divides by a binary unit only once the value exceeds ten of that unit, using integer
    /// division that drops the remainder. 20480 becomes "20K" (or "20KB" with appendBytes), while
    /// 10240 is not over the limit and stays "10240" (or "10240 bytes").
    /// </summary>
    public static string FormatBytesTruncated(long value, bool appendBytes = false)
    {
        string suffix = "";
        if (value > 10485760 * 1024L)
        {
            value /= 1024 * 1024 * 1024;
            suffix = "G";
        }
        else if (value > 1024 * 10 * 1024L)
        {
            value /= 1024 * 1024;
            suffix = "M";
        }
        else if (value > 10 * 1024)
        {
            value /= 1024;
            suffix = "K";
        }
        if (appendBytes)
        {
            if (suffix == "")
            {
                suffix = " bytes";
            }
            else
            {
                suffix += "B";
            }
        }
        return value.ToString() + suffix;
    }


    /// <summary>
    /// Picks the largest binary unit the value reaches and scales in floating point. 1536 gives
    /// "1.5KB", 20480 gives "20KB", and 512 gives "512 bytes".
    /// </summary>
    public static string FormatBinarySize(long value, bool appendBytes = true)
    {
        string suffix = "";
        double scaled;
        if (value >= 1024L * 1024 * 1024 * 1024)
        {
            scaled = (double)value / (1024L * 1024 * 1024 * 1024);
            suffix = "T";
        }
        else if (value >= 1024L * 1024 * 1024)
        {
            scaled = (double)value / (1024 * 1024 * 1024);
            suffix = "G";
        }
        else if (value >= 1024L * 1024)
        {
            scaled = (double)value / (1024 * 1024);
            suffix = "M";
        }
        else if (value >= 1024L)
        {
            scaled = (double)value / 1024;
            suffix = "K";
        }
        else
            scaled = value;

        if (appendBytes)
        {
            if (suffix == "")
                suffix = " bytes";
            else
                suffix += "B";
        }

        // One decimal is shown only for scaled values below 16 that are not close to whole. So 1.5
        // prints as "1.5", 3.02 as "3", and 20.4 as "20".
        double fraction = Math.Abs(scaled - Math.Round(scaled));
        if (scaled < 16 && fraction > 0.05)
            return String.Format("{0:f1}", scaled) + suffix;
        return String.Format("{0:f0}", scaled) + suffix;
    }

    /// <summary>
    /// Uses the same layout as FormatBinarySize but with powers of 1000 and no bytes suffix. With
    /// exactOnly, a unit is used only when it divides the value evenly, so 1500 gives "1500"
    /// instead of "1.5K", while 3000 gives "3K".
    /// </summary>
    public static string FormatDecimalSize(long value, bool exactOnly = false)
    {
        string suffix = "";

        double scaled;
        if (value >= 1000000000000L && (!exactOnly || (value % 1000000000000L == 0)))
        {
            scaled = value / 1e12;
            suffix = "T";
        }
        else if (value >= 1000000000L && (!exactOnly || (value % 1000000000L == 0)))
        {
            scaled = value / 1e9;
            suffix = "G";
        }
        else if (value >= 1000000L && (!exactOnly || (value % 1000000L == 0)))
        {
            scaled = value / 1e6;
            suffix = "M";
        }
        else if (value >= 1000L && (!exactOnly || (value % 1000L == 0)))
        {
            scaled = value / 1000.0;
            suffix = "K";
        }
        else
            scaled = value;

        double fraction = Math.Abs(scaled - Math.Round(scaled));
        if (scaled < 16 && fraction > 0.05)
            return String.Format("{0:f1}", scaled) + suffix;
        return String.Format("{0:f0}", scaled) + suffix;
    }


    /// <summary>
    /// Formats the magnitude and then prefixes the sign. -1500 gives "-1.5K", 1500 gives "+1.5K"
    /// only when showPlus is set, and zero gets no sign.
    /// </summary>
    public static string FormatSignedDecimalSize(long value, bool showPlus)
    {
        string formatted = FormatDecimalSize(Math.Abs(value));
        if (value > 0 && showPlus)
            return "+" + formatted;
        if (value < 0)
            return "-" + formatted;
        return formatted;
    }


    /// <summary>
    /// Performs one unit step for FormatUnsignedSize. It does nothing if an earlier step already
    /// set a suffix or if this unit's flag is off. Otherwise it divides only when the value is an
    /// exact multiple of the divisor.
    /// </summary>
    private static void ApplyUnit(ref ulong value, ref string suffix, ulong divisor, string unitSuffix, StringHelpers.SizeFormatOptions options, StringHelpers.SizeFormatOptions flag)
    {
        if (!string.IsNullOrEmpty(suffix))
            return;
        if ((options & flag) == 0)
            return;
        if ((value % divisor) == 0)
        {
            value /= divisor;
            suffix = unitSuffix;
        }
    }


    /// <summary>
    /// Tries giga, then mega, then kilo, so the largest enabled unit that divides evenly wins. With
    /// AllUnits, 3145728 gives "3M" and 1536 stays "1536". Adding Hex turns 3145728 into "0x3M".
    /// </summary>
    public static string FormatUnsignedSize(ulong value, StringHelpers.SizeFormatOptions options)
    {
        string suffix = null;
        // Zero returns early because it is a multiple of every divisor and would otherwise print
        // as "0G".
        if (value == 0)
            return "0";
        ApplyUnit(ref value, ref suffix, 1024L * 1024L * 1024L, "G", options, StringHelpers.SizeFormatOptions.Giga);
        ApplyUnit(ref value, ref suffix, 1024 * 1024, "M", options, StringHelpers.SizeFormatOptions.Mega);
        ApplyUnit(ref value, ref suffix, 1024, "K", options, StringHelpers.SizeFormatOptions.Kilo);
        if ((options & StringHelpers.SizeFormatOptions.Hex) != 0)
            return String.Format("0x{0:X}", value) + suffix;
        return value.ToString() + suffix;
    }


    /// <summary>
    /// Decodes from offset up to the first zero byte, or to the end of the array if none follows;
    /// the zero byte itself is not included.
    /// </summary>
    public static string ReadNullTerminatedString(byte[] data, int offset, Encoding encoding)
    {
        int end = offset;
        while (end < data.Length && data[end] != 0)
            end++;
        return encoding.GetString(data, offset, end - offset);
    }


    /// <summary>
    /// Splits at the first separator, so "a=b=c" gives key "a" and value "b=c". Null text or a
    /// missing separator yields the two defaults as given.
    /// </summary>
    public static KeyValuePair<string, string> SplitKeyValue(string text, char separator, string defaultKey = null, string defaultValue = null)
    {
        int index = text == null ? -1 : text.IndexOf(separator);
        if (index == -1)
            return new KeyValuePair<string, string>(defaultKey, defaultValue);
        return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + 1));
    }


    /// <summary>
    /// Works like SplitKeyValue but trims both parts and the defaults, so " a = b " gives "a" and
    /// "b".
    /// </summary>
    public static KeyValuePair<string, string> SplitKeyValueTrimmed(string text, char separator, string defaultKey = null, string defaultValue = null)
    {
        int index = text == null ? -1 : text.IndexOf(separator);
        if (index == -1)
            return new KeyValuePair<string, string>(defaultKey?.Trim(), defaultValue?.Trim());
        return new KeyValuePair<string, string>(text.Substring(0, index).Trim(), text.Substring(index + 1).Trim());
    }

    /// <summary>
    /// In the string-separator form, the value starts after the whole separator, so "a=&gt;b" with
    /// "=&gt;" gives "a" and "b".
    /// </summary>
    public static KeyValuePair<string, string> SplitKeyValueTrimmed(string text, string separator, string defaultKey = null, string defaultValue = null)
    {
        int index = text == null ? -1 : text.IndexOf(separator);
        if (index == -1)
            return new KeyValuePair<string, string>(defaultKey?.Trim(), defaultValue?.Trim());
        return new KeyValuePair<string, string>(text.Substring(0, index).Trim(), text.Substring(index + separator.Length).Trim());
    }

    public static KeyValuePair<string, string> SplitKeyValue(string text, string separator, string defaultKey = null, string defaultValue = null)
    {
        int index = text == null ? -1 : text.IndexOf(separator);
        if (index == -1)
            return new KeyValuePair<string, string>(defaultKey, defaultValue);
        return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + separator.Length));
    }

    /// <summary>
    /// Splits at the last separator, so "a=b=c" gives key "a=b" and value "c".
    /// </summary>
    public static KeyValuePair<string, string> SplitKeyValueLast(string text, char separator, string defaultKey = null, string defaultValue = null)
    {
        int index = text == null ? -1 : text.LastIndexOf(separator);
        if (index == -1)
            return new KeyValuePair<string, string>(defaultKey, defaultValue);
        return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + 1));
    }


    /// <summary>
    /// Called once per placeholder with its name and the text after the format separator. The
    /// format is null when the placeholder has none.
    /// </summary>
    public delegate string PlaceholderEvaluator(string name, string format);

    /// <summary>
    /// Copies literal text and replaces each brace placeholder with the evaluator's result, so for
    /// "{x:d2}" the evaluator gets name "x" and format "d2". Outside a placeholder, a doubled brace
    /// emits one literal brace.
    /// </summary>
    public static string FormatWithPlaceholders(string format, PlaceholderEvaluator evaluator, char formatSeparator = ':')
    {
        if (format == null)
            return null;
        // depth counts open braces, so nested braces stay inside one placeholder. placeholderStart
        // marks the outermost opening brace.
        int depth = 0;
        int placeholderStart = -1;
        StringBuilder result = new StringBuilder();
        for (int i = 0; i < format.Length; i++)
        {
            if ((format[i] == '}') && (i < format.Length - 1) && (format[i + 1] == '}'))
            {
                result.Append(format[i]);
                i++;
            }
            else if ((format[i] == '{') && (i < format.Length - 1) && (format[i + 1] == '{'))
            {
                result.Append(format[i]);
                i++;
            }
            else if (format[i] == '{')
            {
                if (depth == 0)
                    placeholderStart = i;
                depth++;
            }
            else if (format[i] == '}')
            {
                // A closing brace with no open placeholder throws instead of being copied.
                if (depth <= 0)
                    throw new Exception("Unexpected '}' in format string");
                depth--;
                if (depth == 0)
                {
                    var name = format.Substring(placeholderStart + 1,
                        i - placeholderStart - 1);
                    // Starting at -2 makes the first search begin at index 0. A doubled separator
                    // is skipped, so "a::b:x" splits into name "a::b" and format "x".
                    int indx = -2;
                    do
                    {
                        indx = name.IndexOf(formatSeparator, indx + 2);
                    } while (indx != -1 &&
                        (indx < name.Length - 2) &&
                        name[indx + 1] == formatSeparator);
                    string placeholderFormat = null;
                    if (indx != -1)
                    {
                        placeholderFormat = name.Substring(indx + 1);
                        name = name.Substring(0, indx);
                    }
                    // A name that still holds braces is expanded first. So "{x{y}}" passes "x"
                    // followed by the evaluator's result for "y" as the name.
                    if (name.Contains("{"))
                        name = FormatWithPlaceholders(name, evaluator, formatSeparator);
                    result.Append(evaluator(name, placeholderFormat));
                }
            }
            else
            {
                // Characters inside a placeholder are not copied here; they are read from the name
                // substring when it closes.
                if (depth == 0)
                    result.Append(format[i]);
            }
        }
        return result.ToString();
    }


    /// <summary>
    /// Counts matching leading characters, so "abcd" and "abxy" give 2. When one string is a prefix
    /// of the other, the shorter length is returned.
    /// </summary>
    public static int CommonPrefixLength(string first, string second)
    {
        int maxLength = Math.Min(first.Length, second.Length);
        for (int i = 0; i < maxLength; i++)
            if (first[i] != second[i])
                return i;
        return maxLength;
    }


    /// <summary>
    /// Works like CommonPrefixLength but compares characters after char.ToLower in the current
    /// culture.
    /// </summary>
    public static int CommonPrefixLengthIgnoreCase(string first, string second)
    {
        int maxLength = Math.Min(first.Length, second.Length);
        for (int i = 0; i < maxLength; i++)
            if (char.ToLower(first[i]) != char.ToLower(second[i]))
                return i;
        return maxLength;
    }


    /// <summary>
    /// Puts each item on its own line, preceded by CRLF and a tab, after the header. The footer
    /// follows on a final line, and an empty header or footer is left out.
    /// </summary>
    public static string JoinWithIndentedItems(string header, IEnumerable items, string footer)
    {
        StringBuilder result = new StringBuilder();
        if (!string.IsNullOrEmpty(header))
            result.Append(header);
        if (items != null)
            foreach (var e in items)
            {
                result.Append("\r\n\t");
                result.Append(e.ToString());
            }
        if (!string.IsNullOrEmpty(footer))
        {
            result.Append("\r\n");
            result.Append(footer);
        }
        return result.ToString();
    }

    /// <summary>
    /// Returns the run of spaces and tabs at the start of the line. A line made only of spaces and
    /// tabs is returned whole, and null gives an empty string.
    /// </summary>
    public static string GetLeadingWhitespace(string line)
    {
        if (line == null)
            return "";
        for (int i = 0; i < line.Length; i++)
            if (line[i] != '\t' && line[i] != ' ')
                return line.Substring(0, i);
        return line;
    }

    /// <summary>
    /// A null sequence gives null rather than an empty string.
    /// </summary>
    public static string JoinStrings(string separator, IEnumerable<string> items)
    {
        if (items == null) return null;
        return string.Join(separator, items.ToArray());
    }

    /// <summary>
    /// Prepends prefix to each line and joins the lines with CRLF, with no trailing line break.
    /// </summary>
    public static string PrefixLines(IEnumerable<string> lines, string prefix = "")
    {
        if (lines == null) return null;
        return string.Join("\r\n", lines.Select(line => prefix + line).ToArray());
    }

    /// <summary>
    /// Drops null and empty parts before joining, so no doubled separators appear.
    /// </summary>
    public static string JoinNonEmpty(string separator, params string[] parts)
    {
        return string.Join(separator, parts.Where(part => !string.IsNullOrEmpty(part)).ToArray());
    }


    /// <summary>
    /// Splits on spaces outside double quotes, keeping the quotes in the tokens: `a "b c" d` gives
    /// a, "b c" with its quotes, and d. Runs of spaces yield no empty tokens because of the i !=
    /// start check.
    /// </summary>
    public static List<string> SplitCommandLine(string commandLine)
    {
        int start = 0;
        bool inQuotes = false;
        List<string> result = new List<string>();
        if (commandLine == null)
            return result;
        for (int i = 0; i < commandLine.Length; i++)
        {
            if (commandLine[i] == '"')
                inQuotes = !inQuotes;
            else if (commandLine[i] == ' ' && !inQuotes)
            {
                if (i != start)
                    result.Add(commandLine.Substring(start, i - start));
                start = i + 1;
            }
        }
        if (start != commandLine.Length)
            result.Add(commandLine.Substring(start));
        return result;
    }


    /// <summary>
    /// Inserts a space before each uppercase letter after the first character and lowercases that
    /// letter. "FooBar" becomes "Foo bar" and "ABC" becomes "A b c".
    /// </summary>
    public static string SplitCamelCase(string text)
    {
        string result = text;
        for (int i = 0; i < result.Length; i++)
            if (i > 0 && char.IsUpper(result[i]))
            {
                // The post-increment moves i onto the shifted letter so the next line lowercases
                // it; the loop's own increment then steps past it.
                result = result.Insert(i++, " ");
                result = result.Substring(0, i) + char.ToLower(result[i]) + result.Substring(i + 1);
            }
        return result;
    }


    [Flags]
    public enum CountFormatOptions
    {
        None = 0,
        /// <summary>
        /// Shortens large counts using K/M/G suffixes
        /// </summary>
        HumanReadable = 1,
        /// <summary>
        /// Returns null for zero items
        /// </summary>
        NullIfZero = 2,
    }

    /// <summary>
    /// Appends "s" to the noun for every count except 1, so 0 gives "0 items". HumanReadable
    /// shortens the count through FormatBytesTruncated, so 20480 gives "20K items". NullIfZero
    /// makes zero return null.
    /// </summary>
    public static string PluralizeCount(long count, string noun, CountFormatOptions options = CountFormatOptions.None)
    {
        if ((options & CountFormatOptions.NullIfZero) != 0 && count == 0)
            return null;
        string formattedCount;
        if ((options & CountFormatOptions.HumanReadable) != 0)
            formattedCount = FormatBytesTruncated(count);
        else
            formattedCount = count.ToString();
        if (count == 1)
            return formattedCount + " " + noun;
        return formattedCount + " " + noun + "s";
    }


    /// <summary>
    /// Wraps ParseUnsigned in the Try pattern, setting value to 0 on failure.
    /// </summary>
    public static bool TryParseUnsigned(string text, out ulong value)
    {
        var parsed = ParseUnsigned(text);
        if (parsed.HasValue)
        {
            value = parsed.Value;
            return true;
        }
        value = 0;
        return false;
    }


    /// <summary>
    /// Parses only the text before the first space, so "42 bytes" gives 42. A case-insensitive "0x"
    /// prefix switches to hex, so "0X1F" gives 31. Null or unparsable text gives null.
    /// </summary>
    public static ulong? ParseUnsigned(string text)
    {
        if (text == null)
            return null;
        int indx = text.IndexOf(' ');
        if (indx != -1)
            text = text.Substring(0, indx);
        ulong value;
        if (text.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
        {
            if (!ulong.TryParse(text.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out value))
                return null;
            return value;
        }
        if (!ulong.TryParse(text, out value))
            return null;
        return value;
    }


    /// <summary>
    /// A trailing K, M or G in either case multiplies by 1024, 1024² or 1024³. So "4k" gives 4096,
    /// and "0x10M" gives 16777216 because the prefix goes through ParseUnsigned.
    /// </summary>
    public static ulong? ParseUnsignedWithBinarySuffix(string text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        ulong multiplier;
        switch (char.ToUpper(text[text.Length - 1]))
        {
            case 'K':
                multiplier = 1024;
                break;
            case 'M':
                multiplier = 1024 * 1024;
                break;
            case 'G':
                multiplier = 1024 * 1024 * 1024;
                break;
            default:
                multiplier = 1;
                break;
        }
        if (multiplier != 1)
            text = text.Substring(0, text.Length - 1);
        // This is a lifted nullable multiplication, so a failed parse stays null.
        var result = ParseUnsigned(text) * multiplier;
        if (!result.HasValue)
            return null;
        return result;
    }


    /// <summary>
    /// Works like ParseUnsignedWithBinarySuffix but with powers of 1000, so "4K" gives 4000.
    /// </summary>
    public static ulong? ParseUnsignedWithDecimalSuffix(string text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        ulong multiplier;
        switch (char.ToUpper(text[text.Length - 1]))
        {
            case 'K':
                multiplier = 1000;
                break;
            case 'M':
                multiplier = 1000 * 1000;
                break;
            case 'G':
                multiplier = 1000 * 1000 * 1000;
                break;
            default:
                multiplier = 1;
                break;
        }
        if (multiplier != 1)
            text = text.Substring(0, text.Length - 1);
        var result = ParseUnsigned(text) * multiplier;
        if (!result.HasValue)
            return null;
        return result;
    }

    /// <summary>
    /// Extracts the executable name and arguments from a command line. 
    /// </summary>
    public static ParsedArgument SplitFirstArgument(string commandLine)
    {
        // Null input returns a ParsedArgument with both fields null.
        if (commandLine == null)
            return default(ParsedArgument);
        commandLine = commandLine.Trim();
        if (commandLine.StartsWith("\""))
        {
            // A quoted head ends at the next quote, so `"my app" -v` gives head "my app" and rest
            // "-v". With no closing quote, the whole trimmed line, quote included, becomes the
            // head.
            int closingQuote = commandLine.IndexOf("\"", 1);
            if (closingQuote == -1)
                return new ParsedArgument { Head = commandLine };
            return new ParsedArgument { Head = commandLine.Substring(1, closingQuote - 1).Trim(), Rest = commandLine.Substring(closingQuote + 1).Trim() };
        }
        // An unquoted head runs up to the first space; if there is no space, Rest stays null.
        int space = commandLine.IndexOf(" ");
        if (space == -1)
            return new ParsedArgument { Head = commandLine };
        return new ParsedArgument { Head = commandLine.Substring(0, space).Trim(), Rest = commandLine.Substring(space + 1).Trim() };
    }


    /// <summary>
    /// Holds the result of SplitFirstArgument. Rest is null when nothing follows the head.
    /// </summary>
    public struct ParsedArgument
    {
        public string Head;
        public string Rest;
    }

    /// <summary>
    /// Adds quotes around the input string if needed
    /// </summary>
    public static string QuoteIfContainsSpace(string text)
    {
        if (text == null)
            return text;
        // Text that already starts with a quote is left alone even when it contains spaces.
        if ((text.IndexOf(' ') != -1) && !text.StartsWith("\""))
            return "\"" + text + "\"";
        return text;
    }


    /// <summary>
    /// Wraps Regex.Escape output in double quotes. UnquoteAndUnescape reverses this with
    /// Regex.Unescape.
    /// </summary>
    public static string QuoteAndEscape(string text)
    {
        return "\"" + Regex.Escape(text) + "\"";
    }


    /// <summary>
    /// Text without any quote is returned untrimmed. Otherwise it is trimmed, and it is unescaped
    /// only when it both starts and ends with a quote.
    /// </summary>
    public static string UnquoteAndUnescape(string text)
    {
        if (string.IsNullOrEmpty(text) || (!text.Contains("\"")))
            return text;
        text = text.Trim();
        if ((text[0] != '"') || (text[text.Length - 1] != '"'))
            return text;
        return Regex.Unescape(text.Substring(1, text.Length - 2));
    }


  /// <summary>
  /// Returns null instead of throwing for null text or an out-of-range start or length, so
  /// "abc".SafeSubstring(1, 5) gives null. The start + length &lt; 0 test catches a sum that wraps
  /// past int.MaxValue.
  /// </summary>
  public static string SafeSubstring(this string text, int start, int length)
    {
        if (text == null)
            return null;
        if (start < 0 || start > text.Length)
            return null;
        if ((length < 0) || (start + length < 0) || (start + length > text.Length))
            return null;
        return text.Substring(start, length);
    }

    public static string ToEnabledText(bool enabled)
    {
        if (!enabled)
            return "disabled";
        return "enabled";
    }


    /// <summary>
    /// Converts ticks to nanoseconds, then steps up to us and ms while the value is at least 10000.
    /// With ticksPerSecond 1e9, 5e8 ticks becomes 500000 us and then "500 ms". Values of 10000 ms
    /// or more are shown in seconds.
    /// </summary>
    public static string FormatElapsedTime(double ticks, double ticksPerSecond)
    {
        if (ticks == 0)
            return "0";
        string[] units = { "ns", "us", "ms" };
        double value = (ticks / ticksPerSecond) * 1000L * 1000 * 1000;
        foreach (var unit in units)
        {
            if (value < 10000)
                return String.Format("{0:f0} {1}", Math.Round(value), unit);
            value /= 1000;
        }
        return String.Format("{0:f0} sec", Math.Round(value));
    }


    /// <summary>
    /// Narrows the first non-empty item against each later one, skipping items for which
    /// IsNullOrEmpty is true. ["abc", "abd", "ab"] gives "ab". With ignoreCase the result keeps the
    /// first item's casing, and no qualifying items gives null.
    /// </summary>
    public static string CommonPrefix(IEnumerable<string> items, bool ignoreCase)
    {
        string prefix = null;
        foreach (var o in items)
            if (!o.IsNullOrEmpty())
            {
                if (prefix == null)
                {
                    prefix = o;
                    continue;
                }
                int length = ignoreCase ? StringHelpers.CommonPrefixLengthIgnoreCase(prefix, o) : StringHelpers.CommonPrefixLength(prefix, o);
                if (length >= 0)
                {
                    prefix = prefix.Substring(0, length);
                }
                else
                    return null;
            }
        return prefix;
    }


    /// <summary>
    /// Only a whole-string match counts, so "\r\n\r\n" gives false.
    /// </summary>
    public static bool IsLineBreak(string text)
    {
        return text == "\r" || text == "\n" || text == "\r\n";
    }


    /// <summary>
    /// Removes trailing CR and LF characters from text through the ref parameter and returns them.
    /// "a\r\n" leaves "a" and returns "\r\n".
    /// </summary>
    public static string TakeTrailingNewlines(ref string text)
    {
        int i = text.Length;
        while (i > 0 && (text[i - 1] == '\r' || text[i - 1] == '\n'))
            i--;
        var trailing = text.Substring(i);
        text = text.Substring(0, i);
        return trailing;
    }

    public enum LineEnding
    {
        Lf = 0,
        CrLf = 1,
    }


    /// <summary>
    /// Chooses Lf only when the CR count is below half the LF count, using integer division. 10 LF
    /// with 4 CR gives Lf, and text with no line breaks gives CrLf.
    /// </summary>
    public static LineEnding DetectLineEnding(string text)
    {
        int crCount = 0;
        int lfCount = 0;
        foreach (var c in text)
            if (c == '\r')
                crCount++;
            else if (c == '\n')
                lfCount++;
        if (crCount < lfCount / 2)
            return LineEnding.Lf;
        return LineEnding.CrLf;
    }


    /// <summary>
    /// Rewrites text only when its detected style differs from the reference's. Collapsing CRLF to
    /// LF first keeps the later LF-to-CRLF step from producing CR CR LF.
    /// </summary>
    public static string NormalizeLineEndings(string text, string reference)
    {
        var referenceEnding = DetectLineEnding(reference);
        var textEnding = DetectLineEnding(text);
        if (referenceEnding != textEnding)
        {
            text = text.Replace("\r\n", "\n");
            if (referenceEnding == LineEnding.CrLf)
                text = text.Replace("\n", "\r\n");
        }
        return text;
    }


    /// <summary>
    /// An existing file keeps its line-ending style, while a new file gets the text unchanged.
    /// </summary>
    public static void WriteTextPreservingLineEndings(string path, string text)
    {
        if (File.Exists(path))
            text = NormalizeLineEndings(text, File.ReadAllText(path));
        File.WriteAllText(path, text);
    }


    /// <summary>
    /// Verify mode writes nothing. It throws if the file is missing or its content differs from
    /// text converted to the file's line endings. The message is errorMessage with every "@"
    /// replaced by the path.
    /// </summary>
    public static void WriteOrVerifyFile(string path, string text, bool verifyOnly, string errorMessage)
    {
        if (verifyOnly)
        {
            var existing = File.Exists(path) ? File.ReadAllText(path) : null;
            if (existing == null || existing != NormalizeLineEndings(text, existing))
            {
                throw new Exception(errorMessage.Replace("@", path));
            }
        }
        else
            WriteTextPreservingLineEndings(path, text);
    }


    /// <summary>
    /// For an existing file, lines are joined with its detected ending and no final line break. A
    /// new file is written by File.WriteAllLines, which ends every line with Environment.NewLine.
    /// </summary>
    public static void WriteLinesPreservingLineEndings(string path, IEnumerable<string> lines)
    {
        if (File.Exists(path))
        {
            if (StringHelpers.DetectLineEnding(File.ReadAllText(path)) == StringHelpers.LineEnding.CrLf)
                File.WriteAllText(path, string.Join("\r\n", lines.ToArray()));
            else
                File.WriteAllText(path, string.Join("\n", lines.ToArray()));
        }
        else
            File.WriteAllLines(path, lines.ToArray());
    }


    /// <summary>
    /// Requires an even number of characters and parses each pair as one hex byte, so "0aff" gives
    /// 0x0A, 0xFF. An odd length or an unparsable pair throws ArgumentException.
    /// </summary>
    public static byte[] ParseHexBytes(string hex)
    {
        if ((hex.Length & 1) != 0)
            throw new ArgumentException("Invalid hex sequence: " + hex);
        var bytes = new byte[hex.Length >> 1];
        for (int i = 0; i < bytes.Length; i++)
        {
            byte value;
            if (!byte.TryParse(hex.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out value))
                throw new ArgumentException("Invalid hex sequence: " + hex);
            bytes[i] = value;
        }
        return bytes;
    }


    /// <summary>
    /// Writes two lowercase hex digits per byte, with no separators.
    /// </summary>
    public static string ToHexString(byte[] bytes)
    {
        StringBuilder result = new StringBuilder();
        foreach (var b in bytes)
            result.AppendFormat("{0:x2}", b);
        return result.ToString();
    }


    /// <summary>
    /// As SplitCommandLineWithSpans fills it, Start is inclusive and End exclusive, so Length
    /// equals the token's character count.
    /// </summary>
    public struct TextSpan
    {
        public readonly int Start;
        public readonly int End;
        public readonly string Text;
        public TextSpan(int start, int end, string text)
        {
            Start = start;
            End = end;
            Text = text;
        }
        public int Length => End - Start;
        public override string ToString()
        {
            return Text ?? "";
        }
    }


    /// <summary>
    /// Tokenizes like SplitCommandLine but also records each token's span. With
    /// handleBackslashEscapes, a space right after an unescaped backslash does not split, and the
    /// backslash stays in the token. So `a\ b c` gives "a\ b" at 0..4 and "c" at 5..6.
    /// </summary>
    public static List<TextSpan> SplitCommandLineWithSpans(string commandLine, bool handleBackslashEscapes = false)
    {
        var result = new List<TextSpan>();

        int start = 0;
        bool inQuotes = false;
        bool escaped = false;
        if (commandLine == null)
            return result;
        for (int i = 0; i < commandLine.Length; i++)
        {
            if (commandLine[i] == '"')
                inQuotes = !inQuotes;
            else if (commandLine[i] == ' ' && !inQuotes && !escaped)
            {
                if (i != start)
                    result.Add(new TextSpan(start, i, commandLine.Substring(start, i - start)));
                start = i + 1;
            }
            // escaped lasts for one character only. A backslash that follows an escaping backslash
            // does not escape, so a doubled backslash escapes nothing.
            if (handleBackslashEscapes && !escaped && commandLine[i] == '\\')
                escaped = true;
            else
                escaped = false;
        }
        if (start != commandLine.Length)
            result.Add(new TextSpan(start, commandLine.Length, commandLine.Substring(start)));
        return result;
    }


    /// <summary>
    /// The ellipsis comes after maxLength characters, so the result can be up to three characters
    /// longer than maxLength.
    /// </summary>
    public static string TruncateWithEllipsis(string text, int maxLength)
    {
        if (text != null && text.Length > maxLength)
            return text.Substring(0, maxLength) + "...";
        return text;
    }

    /// <summary>
    /// Adds the separator only when target is non-empty and does not already end with it. So "a"
    /// plus "b" gives "a b", as does "a " plus "b", and a null target simply becomes addition.
    /// </summary>
    public static void AppendWithSeparator(ref string target, string addition, string separator = " ")
    {
        if (string.IsNullOrEmpty(addition))
            return;
        if (!string.IsNullOrEmpty(target) && !target.EndsWith(separator))
            target += separator;
        target = target + addition;
    }


    /// <summary>
    /// Treats null and empty as equal. Otherwise the counts must match and each list entry must
    /// occur in the array, in any order.
    /// </summary>
    public static bool SequencesHaveSameMembers(string[] array, List<string> list)
    {
        if (array == null && list == null)
            return true;
        if (array == null && list != null && list.Count == 0)
            return true;
        if (list == null && array != null && array.Length == 0)
            return true;
        if (array == null || list == null)
            return false;
        if (list.Count != array.Length)
            return false;
        var members = new Dictionary<string, bool>();
        foreach (var s in array)
            members[s] = true;
        foreach (var v in list)
            if (!members.ContainsKey(v))
                return false;
        return true;
    }


    /// <summary>
    /// Inserts a space before an uppercase letter followed by a lowercase one, unless exactly one
    /// uppercase letter precedes it. "FooBar" gives "Foo Bar", "XMLParser" gives "XML Parser", and
    /// "ABar" stays "ABar".
    /// </summary>
    public static string AddSpacesBetweenWords(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        var sb = new StringBuilder();
        // cons counts the uppercase letters immediately before position i.
        int cons = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (i > 0 && cons != 1 && char.IsUpper(text[i]) && (i + 1 < text.Length) && char.IsLower(text[i + 1]))
                sb.Append(' ');
            if (char.IsUpper(text[i]))
                cons++;
            else
                cons = 0;
            sb.Append(text[i]);
        }

        return sb.ToString();
    }


    /// <summary>
    /// Returns the value 0 to 15 of one hex digit in either case, or -1 for anything else.
    /// </summary>
    public static int HexDigitValue(char c)
    {
        if (c >= '0' && c <= '9')
            return c - '0';
        if (c >= 'a' && c <= 'f')
            return c - 'a' + 10;
        if (c >= 'A' && c <= 'F')
            return c - 'A' + 10;
        return -1;
    }


    /// <summary>
    /// Reads space-separated hex groups. A one-digit group becomes one byte, and longer groups are
    /// cut every two digits, so "1 abc" gives 0x01, 0xAB, 0x0C. Any character other than a space or
    /// hex digit throws.
    /// </summary>
    public static byte[] ParseHexBytesLoose(string text)
    {
        var bytes = new List<byte>();
        byte current = 0;
        int digitCount = 0;
        foreach (char c in text.ToCharArray())
        {
            if (c == ' ')
            {
                if (digitCount > 0)
                {
                    bytes.Add(current);
                    digitCount = 0;
                    current = 0;
                }
            }
            else
            {
                int i = HexDigitValue(c);
                if (i == -1)
                    throw new ArgumentException("Invalid HEX character: " + c);
                if (digitCount >= 2)
                {
                    bytes.Add(current);
                    digitCount = 0;
                    current = 0;
                }
                current = (byte)((current << 4) | i);
                digitCount++;
            }
        }
        if (digitCount > 0)
        {
            bytes.Add(current);
            digitCount = 0;
            current = 0;
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// True for null, empty or whitespace-only text.
    /// </summary>
    public static bool IsBlank(string text) => string.IsNullOrEmpty(text?.Trim());
}
