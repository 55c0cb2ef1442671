/*
 * Holds one quick-sync filter as text, where a leading minus marks an Exclude rule and anything
 * else an Include rule; ToString writes that form back, and ToFilter compiles the pattern into a
 * SyncFilterRule.
 */
using System;
using System.Text.RegularExpressions;

namespace ManagedLibSSH2.QuickSync
{


	public class SavedQuickSyncFilter
	{
		public string RegularExpression;
		public QuickSyncAction Action;

		public override string ToString()
		{
			if (Action == QuickSyncAction.Include)
				return RegularExpression ?? "";
			// An Exclude filter with a null pattern gives just "-".
			return "-" + RegularExpression;
		}

		public SavedQuickSyncFilter()
		{

		}

		public SavedQuickSyncFilter(string text)
		{
			if (text == null)
				return;

			if (text.StartsWith("-"))
			{
				text = text.Substring(1);
				Action = QuickSyncAction.Exclude;
			}
			else
				Action = QuickSyncAction.Include;

			RegularExpression = text;
		}

		/// <summary>
		/// An invalid pattern gives default(SyncFilterRule) rather than throwing.
		/// </summary>
		public SyncFilterRule ToFilter(bool ignoreCase)
		{
			try
			{
				return new SyncFilterRule(new Regex(RegularExpression, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None), Action);
			}
			catch
			{
				return default(SyncFilterRule);
			}
		}
	}
}
