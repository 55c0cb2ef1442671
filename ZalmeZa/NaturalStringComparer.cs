/*
 * Orders strings so that digit runs compare by numeric value and other runs compare
 * case-insensitively under the invariant culture, so 'file2' sorts before 'file10'. Both inputs
 * are split into alternating digit and non-digit runs, which are compared pair by pair.
 */
using System;
using System.Collections.Generic; 

public class NaturalStringComparer : IComparer<string>
{
    readonly bool m_UseStrncmpSemantics;

    public NaturalStringComparer(bool useStrncmpSemantics = false)
    {
        m_UseStrncmpSemantics = useStrncmpSemantics;
    }

    int IComparer<string>.Compare(string left, string right)
    {
        return Compare(left, right, m_UseStrncmpSemantics);
    }


    /// <summary>
    /// Splits at the first hyphen: text keeps the part before it, and the returned suffix starts
    /// with the hyphen. Without a hyphen, text is left untouched and null is returned.
    /// </summary>
    private static string CutTextAfterHyphen(ref string text)
    {
        int dest = text.IndexOf('-');
        if(dest != -1)
        {
            var ret = text.Substring(dest);
            text = text.Substring(0, dest);
            return ret;
        }
        return null;
    }

    /// <summary>
    /// Example: 'file10b' yields 'file', '10', 'b'. A run ends whenever Char.IsNumber flips, and
    /// the last run is added after the loop.
    /// </summary>
    private static string[] GetComplexParts(string part)
    {
        var l = new List<string>();
        int offset = -1;
        bool wasNumber = false;
        for (int i = 0; i < part.Length; i++)
        {
            bool num = Char.IsNumber(part[i]);
            if (offset != -1 && num != wasNumber)
                l.Add(part.Substring(offset, i - offset));
            if (offset == -1 || num != wasNumber)
                offset = i;
            wasNumber = num;
        }
        if (offset < part.Length)
            l.Add(part.Substring(offset));
        return l.ToArray();
    }

    public static int Compare(string left, string right, bool useStrncmpSemantics = false)
    {
        // A null or empty input sorts before any non-empty string; two such inputs are equal only
        // when both are null or both are empty.
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            if (left == right)
                return 0;
            else if (string.IsNullOrEmpty(left))
                return -1;
            else
                return 1;
        }
        var leftKinds = GetComplexParts(left);
        var rightKinds = GetComplexParts(right);

        // When all shared runs match, the string with fewer runs sorts first. For 'file2' versus
        // 'file10', 'file' ties and 2 - 10 gives -8, so the left string comes first. A digit run
        // paired with text, or one too large for int, falls back to the text comparison.
        for (int i = 0; i < Math.Max(leftKinds.Length, rightKinds.Length); i++)
        {
            if (i >= leftKinds.Length)
                return -1;
            else if (i >= rightKinds.Length)
                return 1;
            int vLeft, vRight;
            if (int.TryParse(leftKinds[i], out vLeft) && int.TryParse(rightKinds[i], out vRight))
            {
                if (vLeft != vRight)
                    return vLeft - vRight;
            }
            else
            {
                int comparison = StringComparer.InvariantCultureIgnoreCase.Compare(leftKinds[i], rightKinds[i]);
                if (comparison != 0)
                    return comparison;
            }
        }
        return 0;
    }
}
