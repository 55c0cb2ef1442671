/*
 * Carries symbol attributes forward from a previously built report into this one. MergeReport
 * attaches the older report once and copies attributes to each current symbol. A symbol is matched
 * by identity first, or else by position within a group that shares its identity without variant.
 * It then merges the per-section ElfReports and drops the address cache that FindSymbol rebuilds
 * lazily from Reports.
 */
using MeldeTia.Tools;
using System.Linq;
using System;
using System.Collections.Generic;

public class DetailedSectionReport
{
	public bool IsAttached = false;
	/// <summary>
	/// Address lookup cache, filled on the first FindSymbol call and cleared at the end of
	/// MergeReport, so it reflects Reports only as they stood when it was built.
	/// </summary>
	Dictionary<ulong, ElfReport.Symbol> _SymbolsBasedOnAddress;

	public DetailedSectionReport AttachedReport { get; private set; }

	public void MergeReport(DetailedSectionReport report)
	{
		if (report == null)
			return;
		// Only one report can be attached: a second call throws before anything is changed, while
		// a null report is silently ignored.
		if (AttachedReport != null)
			throw new InvalidOperationException("The previous report is already attached to this detailed section report.");
		report.IsAttached = true;
		AttachedReport = report;
		var oldSymbols = report.EnumerateSymbols().ToArray();
		var curSymbolsByIdentity = oldSymbols.ToOverridingDictionary(s => s.Identity);
		var hangingSymbols = new Dictionary<string, MergeGroup>();
		var matchedOldSymbols = new HashSet<ElfReport.Symbol>();
		foreach (var sym in EnumerateSymbols())
		{
			ElfReport.Symbol old;
			// A placeholder found under the same identity counts as no match, so the symbol falls
			// through to grouping by identity without variant.
			if (curSymbolsByIdentity.TryGetValue(sym.Identity, out old) && !old.IsPlaceholder)
			{
				sym.InheritAttributesFrom(old);
				matchedOldSymbols.Add(old);
			}
			else
				hangingSymbols.GetOrInsertNew(sym.SymbolIdentityWithoutVariant).newSymbols.Add(sym);
		}
		// Every non-placeholder old symbol is grouped, except ones already matched above.
		var oldRenamedSymbols = oldSymbols.Where(s => !s.IsPlaceholder && !matchedOldSymbols.Contains(s));
		foreach (var sym in oldRenamedSymbols)
			hangingSymbols.GetOrInsertNew(sym.SymbolIdentityWithoutVariant).oldSymbols.Add(sym);

		foreach (var kv in hangingSymbols.Values)
		{
			// Groups pair strictly by list position and only when counts agree, e.g. two new and
			// two old symbols pair first with first and second with second, while two new and one
			// old leaves all of them without inherited attributes.
			if (kv.newSymbols.Count == kv.oldSymbols.Count)
				for (int i = 0; i < kv.newSymbols.Count; i++)
				{
					kv.newSymbols[i].InheritAttributesFrom(kv.oldSymbols[i]);
				}
		}

		// A copy, so that matched section names can be removed without touching report.Reports;
		// the names left over belong to sections only the old report has, and those ElfReports are
		// added to Reports unmerged.
		var oldObjectsByFullIdentity = new Dictionary<string, ElfReport>(report.Reports);
		foreach (var obj in Reports.Values)
		{
			ElfReport oldObj;
			if (oldObjectsByFullIdentity.TryGetValue(obj.Section.SectionName, out oldObj))
			{
				obj.Merge(oldObj);
				oldObjectsByFullIdentity.Remove(obj.Section.SectionName);
			}
		}
		foreach (var kv in oldObjectsByFullIdentity)
		{
			Reports[kv.Key] = kv.Value;
		}

		_SymbolsBasedOnAddress = null;
	}

	public IEnumerable<ElfReport.Symbol> EnumerateSymbols()
	{
		foreach (var obj in Reports.Values)
		{
			foreach (var child in obj.ChildObjects)
			{
				foreach (var sym in child.Symbols)
				{
					// Symbols whose ParentReport is a different report are skipped, even when they
					// sit in an object held by this one.
					if (sym.ParentReport == this)
					{
						yield return sym;
					}
				}
			}
		}
	}

	public ElfReport.Symbol FindSymbol(ulong address)
	{
		try
		{
			// Built once with the same ownership filter as EnumerateSymbols; when two symbols
			// share an OriginalStartAddress, the one enumerated later wins.
			if (_SymbolsBasedOnAddress == null)
			{
				_SymbolsBasedOnAddress = new Dictionary<ulong, ElfReport.Symbol>();
				foreach (var obj in Reports.Values)
					foreach (var child in obj.ChildObjects)
						foreach (var sym in child.Symbols)
							if (sym.ParentReport == this)
								_SymbolsBasedOnAddress[sym.OriginalStartAddress] = sym;
			}
			ElfReport.Symbol ret;
			if (_SymbolsBasedOnAddress.TryGetValue(address, out ret))
				return ret;
		}
		catch
		{
		}
		// Reached on a miss and also when any exception is thrown while building or reading the
		// cache.
		return null;
	}

	private class MergeGroup
	{
		public List<ElfReport.Symbol> oldSymbols = new List<ElfReport.Symbol>();
		public List<ElfReport.Symbol> newSymbols = new List<ElfReport.Symbol>();

		public override string ToString()
		{
			return string.Format("({0} old + {1} new symbols)", oldSymbols.Count, newSymbols.Count);
		}
	}

	public readonly Dictionary<string, ElfReport> Reports = new Dictionary<string, ElfReport>();
}
