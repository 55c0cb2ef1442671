/*
 * Sorts strings with more leading underscores first, so "__a" comes before "_b" because the
 * comparer returns 1 - 2 = -1. Equal counts, or a null operand, fall back to the inner comparer;
 * Default uses OrdinalIgnoreCase.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Annotations;
using System.Collections;
using System.Windows.Annotations.Storage;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

public class UnderscorePrefixComparer : IComparer<string>
{
	readonly StringComparer mInner;
	public UnderscorePrefixComparer(StringComparer inner) { mInner = inner; }

	public static int CountLeadingUnderscores(string s)
	{
		if (s == null)
			return 0;

		int i = 0;
		for (; i < s.Length && s[i] == '_'; i++)
			;
		return i;
	}

	public int Compare(string x, string y)
	{
		if (x != null && y != null)
		{
			int x_cnt = CountLeadingUnderscores(x), y_cnt = CountLeadingUnderscores(y);
			if (x_cnt != y_cnt)
				return y_cnt - x_cnt;
		}

		return mInner.Compare(x, y);
	}

	public static readonly UnderscorePrefixComparer Default = new UnderscorePrefixComparer(StringComparer.OrdinalIgnoreCase);
}
