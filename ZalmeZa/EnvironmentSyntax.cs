/*
 * Expands variable references such as {name}, ${name}, $(name) or %name% in text. Each form is an
 * ExpansionMode that holds its delimiters and a compiled regex. Expand walks the regex matches
 * from left to right, asks a resolver for each captured name and splices in any non-null result,
 * leaving other references as written. The dictionary overload builds that resolver, recording
 * names it cannot find and returning an optional default for them. ConvertPercentToDollar rewrites
 * each %name% pair as $name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


public static class EnvironmentSyntax
{
    public struct ExpansionMode
    {
        public readonly string Open, Close;
        public readonly Regex Pattern;
        public ExpansionMode(string prefix, string suffix, string regEx = null)
        {
            Open = prefix; Close = suffix;
            // The default name pattern accepts letters, digits, underscore, hyphen, dot and colon.
            // The delimiters are regex-escaped, so $, ( and { match literally.
            if (regEx == null)
                regEx = @"[a-zA-Z0-9_\-\.:]+";
            Pattern = new Regex(Regex.Escape(prefix) + "(" + regEx + ")" + Regex.Escape(suffix));
        }
    }

    public static readonly ExpansionMode Braces = new ExpansionMode("{", "}");
    public static readonly ExpansionMode DollarBraces = new ExpansionMode("${", "}");
    public static readonly ExpansionMode Parentheses = new ExpansionMode("$(", ")");
    /// <summary>
    /// [^%]+ lets a percent-style name hold any character except %, including spaces.
    /// </summary>
    public static readonly ExpansionMode Percent = new ExpansionMode("%", "%", @"[^%]+");

    public static string Expand(string text, ExpansionMode mode, 
        Dictionary<string,string> variables, HashSet<string> unresolvedNames = null, string defaultValue = null)
    {
        return Expand(text, mode, n =>
        {
            if (variables.TryGetValue(n, out var q))
                return q;
            // A missing name is recorded here and resolves to defaultValue; when that is null, the
            // reference stays unchanged in the output.
            unresolvedNames?.Add(n);
            return defaultValue;
        });
    }

    public static string Expand(string text, ExpansionMode mode, Func<string, string> resolve)
    {
        // Null text, empty text and text without the opening delimiter are returned as the same
        // instance.
        if (string.IsNullOrEmpty(text) || text.IndexOf(mode.Open) == -1)
            return text;
        int lastIndex = 0;
        var r = new System.Text.StringBuilder();
        // lastIndex marks the end of the last replaced match, so text between replacements is
        // copied verbatim, including skipped matches; "a{x}b{y}" with only x set to "1" gives
        // "a1b{y}".
        foreach (Match v in mode.Pattern.Matches(text))
        {
            var n = v.Groups[1].ToString();
            var value = resolve?.Invoke(n);
            if (value != null)
            {
                var i = v.Groups[0].Index;
                r.Append(text.Substring(lastIndex, i - lastIndex));
                r.Append(value);
                lastIndex = i + v.Groups[0].Length;
            }
        }
        if (lastIndex < text.Length)
            r.Append(text.Substring(lastIndex));
        return r.ToString();
    }

    /// <summary>
    /// Each pair of % marks becomes $ followed by the enclosed text, while a % with no partner and
    /// everything after it is kept. "x%A%y%z" gives "x$Ay%z", and null or %-free input is returned
    /// unchanged.
    /// </summary>
    public static string ConvertPercentToDollar(string s)
    {
        if (s?.Contains("%") != true)
            return s;
        var r = new System.Text.StringBuilder();
        for (int i = 0; i<s.Length;i++)
        {
            var i1 = s.IndexOf('%', i);
            if(i1 == -1)
            {
                r.Append(s, i, s.Length - i);
                break;
            }
            var i2 = s.IndexOf('%', i1 + 1);
            if (i2 == -1)
            {
                r.Append(s, i, s.Length - i);
                break;
            }
            r.Append(s, i, i1 - i);
            r.Append("$");
            r.Append(s, i1 + 1, i2 - i1 - 1);
            // Sets i to the closing %, so the loop's i++ resumes just past it.
            i = i2;
        }
        return r.ToString();
    }
}
