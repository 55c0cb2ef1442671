/*
 * Filters and ranks a collection of completion rows against typed text. Search optionally
 * pre-orders row indices by the case-sensitive flag and by rank through GetSortedIndices, scores
 * each row with GetMatchType, drops rows by underscore limit, strictness or category filter, and
 * returns the survivors in visiting order with the position of the best one. SearchWithFallback
 * reruns a search without the category filter when the filter alone emptied the result. BuildItem
 * turns a row into an info panel that the optional decorator may replace. Failures while sorting
 * or searching are logged and answered with unsorted or unfiltered results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;

public class CompletionSet
{
	public readonly IRowCollection Source;
	public readonly IPacketWriter Decorator;
	public readonly ILogger2 Logger;
	
	public IRecordInfo[] Items => Source.Rows;
	
	/// <summary>
	/// Logger falls back to a new Logger, so later ReportError and Write calls need no null check;
	/// Decorator may stay null.
	/// </summary>
	public CompletionSet(IRowCollection source, IPacketWriter decorator = null, ILogger2 logger = null)
	{
		Decorator = decorator;
		Source = source;
		Logger = logger ?? new Logger();
	}
	
	public CompletionSet(EditContext context)
		: this(context.Document, context.Sink, context.Logger)
	{
	}
	
	/// <summary>
	/// A null row gives a null panel; otherwise the decorator, if present, receives the panel by
	/// reference and may replace it.
	/// </summary>
	public IInfoPanel BuildItem(IRecordInfo item, Flags2 flags = Flags2.None)
	{
		if (item == null)
		{
			return null;
		}
		
		IInfoPanel panel = item.CreateDescription(new ParserHost(flags));
		Decorator?.WritePacket(ref panel, item, flags);
		return panel;
	}
	
	/// <summary>
	/// Whatever TryGet yields for the index goes to BuildItem, so a null row gives a null panel.
	/// </summary>
	public IInfoPanel BuildItemAt(int index, Flags2 flags = Flags2.None)
	{
		return BuildItem(Source.Rows.TryGet(index), flags);
	}
	
	/// <summary>
	/// Counts are summed first so the result is allocated once, then lists are appended in argument
	/// order, which makes bucket order the output order.
	/// </summary>
	private static List<T1> MergeLists<T1>(params List<T1>[] lists)
	{
		int total = 0;
		List<T1> result;
		foreach( List<T1> list in lists )
		{
			total += list.Count;
		}
		
		result = (new List<T1>() {Capacity = total});
		
		foreach( List<T1> list in lists )
		{
			result.AddRange(list);
		}
		
		return result;
	}
	
	private int GetRank(int index)
	{
		return Source.Rows[index].Rank;
	}
	
	private bool HasCaseSensitiveFlag(int index)
	{
		return (Source.Rows[index].Flags & MatchFlags.CaseSensitive) != 0;
	}
	
	private bool HasWholeWordFlag(int index)
	{
		return (Source.Rows[index].Flags & MatchFlags.WholeWord) != 0;
	}
	
	/// <summary>
	/// A non-null count from INullableCounter takes precedence; otherwise leading underscores of
	/// DisplayText are counted.
	/// </summary>
	private int GetUnderscoreCount(int index)
	{
		IRecordInfo item;
		
		item = Source.Rows[index];
		int? count = (item as INullableCounter)?.Value;
		return count ?? UnderscorePrefixComparer.CountLeadingUnderscores(item.DisplayText);
	}
	
	/// <summary>
	/// Returns row indices in the order Search visits them. A row goes to bucket Capacity - Rank,
	/// so higher rank comes first; a rank outside 0..Capacity indexes past the bucket array, and
	/// the catch then logs and falls back to natural order.
	/// </summary>
	private IEnumerable<int> GetSortedIndices(bool byFlag, bool byPriority)
	{
		int count = Source.Rows.Length;
		int capacity = Source.Capacity;
		
		try
		{
			List<int>[] buckets;
			if (byFlag && byPriority)
			{
				// Example: Capacity 3 gives 8 buckets; the first four hold case-sensitive rows by
				// rank, the last four the rest, so a flagged row of rank 3 lands in bucket 0 and
				// an unflagged row of rank 1 in bucket 2 + 4 = 6.
				buckets = new List<int>[((capacity + 1) * 2)];
				int i;
				for( i = 0; i < buckets.Length; i++ )
				{
					buckets[i] = (new List<int>() {Capacity = count});
				}
				
				int index;
				for( index = 0; index < count; index++ )
				{
					int bucket = capacity - GetRank(index);
					if (!HasCaseSensitiveFlag(index))
					{
						bucket += buckets.Length / 2;
					}
					
					buckets[bucket].Add(index);
				}
				
				return MergeLists<int>(buckets);
			}
			
			if (byFlag)
			{
				// Case-sensitive rows go first; each group keeps its original order.
				List<int> flagged = (new List<int>() {Capacity = count});
				List<int> others = (new List<int>() {Capacity = count});
				int index;
				for( index = 0; index < count; index++ )
				{
					if (!HasCaseSensitiveFlag(index))
					{
						others.Add(index);
					}
					else
					{
						flagged.Add(index);
					}
				}
				
				return MergeLists<int>(flagged, others);
			}
			
			if (byPriority)
			{
				buckets = new List<int>[(capacity + 1)];
				int i;
				for( i = 0; i < buckets.Length; i++ )
				{
					buckets[i] = (new List<int>() {Capacity = count});
				}
				
				int index;
				for( index = 0; index < count; index++ )
				{
					int bucket = capacity - GetRank(index);
					buckets[bucket].Add(index);
				}
				
				return MergeLists<int>(buckets);
			}
			
			return Enumerable.Range(0, count);
		}
		catch( Exception ex )
		{
			Logger.ReportError(ex, "while trying to pre-sort suggestion list indicies", LineFlags.Error);
			return Enumerable.Range(0, count);
		}
	}
	
	/// <summary>
	/// Scores every row against searchText and keeps those that pass; a null search text is treated
	/// as empty.
	/// </summary>
	public CompletionSet.SearchResult Search(string searchText, CompletionSet.SearchOptions options)
	{
		if (searchText == null)
		{
			searchText = "";
		}
		
		// The underscore limit applies only to read-only sources, and there only to non-strict
		// searches or an empty search.
		bool limitUnderscores = Source.IsReadOnly && (!options.StrictMatch || searchText == "");
		int bestIndex = -1;
		uint flagUnion = 0U;
		int prefixCount = 0;
		IFormattedValue first = Source.First;
		int firstLength;
		if (first == null)
		{
			firstLength = 0;
		}
		else
		{
			firstLength = (int)first.Length;
		}
		
		// Rows whose CategoryMask is 0 use this mask instead, taken from the length of First, or 0
		// when there is no First.
		uint defaultMask = (uint)firstLength;
		// For complete sources spaces are removed, so "to string" searches as "tostring", and the
		// stripped text is what the result reports.
		if (Source.IsComplete && searchText.IndexOf(' ') != -1)
		{
			searchText = searchText.Replace(" ", "");
		}
		
		try
		{
			using (Logger.BeginScope("Searching completion set for \"" + searchText + "\"", -1, SymbolFlags.None))
			{
				int total = Source.Rows.Length;
				int underscores = UnderscorePrefixComparer.CountLeadingUnderscores(searchText);
				List<CompletionSet.CompletionMatch> matches = new List<CompletionSet.CompletionMatch>() {Capacity = total};
				CompletionSet.MatchType bestMatch = CompletionSet.MatchType.None;
				// The default char marks an empty search, in which every row not skipped counts as
				// a Best match.
				char firstChar = string.IsNullOrEmpty(searchText) ? default(char) : char.ToLower(searchText[0]);
				foreach( int index in GetSortedIndices(options.SortByFlag, options.SortByPriority) )
				{
					if (options.ExcludeHidden && HasWholeWordFlag(index))
					{
						continue;
					}
					
					CompletionSet.MatchType matchType;
					if (firstChar == 0)
					{
						if (limitUnderscores && GetUnderscoreCount(index) > underscores)
						{
							continue;
						}
						
						matchType = CompletionSet.MatchType.Best;
					}
					else
					{
						string text = Source.Rows[index].DisplayText;
						if (limitUnderscores && UnderscorePrefixComparer.CountLeadingUnderscores(text) > underscores)
						{
							continue;
						}
						
						// A null result, from empty display text, is always skipped; None survives
						// unless StrictMatch is set, so non-strict searches keep rows that do not
						// match at all.
						CompletionSet.MatchType? match = GetMatchType(text, searchText, firstChar);
						if (options.StrictMatch && match.GetValueOrDefault() == CompletionSet.MatchType.None)
						{
							match = null;
						}
						
						if (match == null)
						{
							continue;
						}
						
						matchType = match.Value;
					}
					
					// Prefix-grade rows are counted before the category filter, so IsUnique also
					// sees rows the filter later drops.
					if (matchType <= CompletionSet.MatchType.CaseInsensitivePrefix)
					{
						prefixCount++;
					}
					
					uint mask = Source.Rows[index].CategoryMask;
					if (mask == 0U)
					{
						mask = defaultMask;
					}
					
					// The union takes masks of all scored rows, filtered or not, which lets
					// SearchWithFallback tell whether dropping the filter can help.
					flagUnion |= mask;
					// FilterFlags 0 or uint.MaxValue disable filtering; otherwise a row passes
					// when its mask shares any bit with the filter.
					if (options.FilterFlags == 0U || options.FilterFlags == uint.MaxValue || (options.FilterFlags & mask) != 0U)
					{
						// Strict less-than keeps the first row reaching the lowest match type, so
						// after pre-sorting the higher-ranked row wins ties; bestIndex is a
						// position in matches, not a row index.
						if (matchType < bestMatch)
						{
							bestMatch = matchType;
							bestIndex = matches.Count;
						}
						
						matches.Add(new CompletionSet.CompletionMatch(index, matchType));
					}
				}
				
				Logger.Write(string.Format("Found {0} items matching {1} out of {2}, main index = {3}", matches.Count, searchText, total, bestIndex), PrintFlags.None);
				// IsUnique holds when exactly one row scored prefix or better; IsPrefixMatch needs
				// a non-empty search whose best match is prefix or better.
				return new CompletionSet.SearchResult(searchText, options, matches, bestIndex, prefixCount == 1, searchText != "" && bestMatch <= CompletionSet.MatchType.CaseInsensitivePrefix, flagUnion);
			}
		}
		catch( Exception ex )
		{
			Logger.ReportError(ex, "while trying to search within a completion list", LineFlags.Error);
			// On failure every row is returned as None with no best match, so callers still get a
			// full list.
			return new CompletionSet.SearchResult(searchText, options, Enumerable.Range(0, Source.Rows.Length).Select(i => new CompletionSet.CompletionMatch(i, CompletionSet.MatchType.None)).ToList(), -1, false, false, 0U);
		}
	}
	
	/// <summary>
	/// Lower MatchType values are better; firstChar is expected to be the lowercased first
	/// character of searchText, as Search passes it.
	/// </summary>
	public static CompletionSet.MatchType? GetMatchType(string text, string searchText, char firstChar)
	{
		CompletionSet.MatchType result = CompletionSet.MatchType.None;
		if (string.IsNullOrEmpty(text))
		{
			return null;
		}
		
		if (string.IsNullOrEmpty(searchText))
		{
			return CompletionSet.MatchType.Best;
		}
		
		// A single character is looked up ordinally, then for letters in the other case; position
		// 0 makes it a prefix, any later position a substring.
		if (searchText.Length == 1)
		{
			int index = text.IndexOf(searchText[0]);
			if (index != -1)
			{
				result = index == 0 ? CompletionSet.MatchType.CaseSensitivePrefix : CompletionSet.MatchType.CaseSensitiveSubstring;
			}
			else if (char.IsLetter(searchText[0]))
			{
				char otherCase = char.IsLower(searchText[0]) ? char.ToUpper(searchText[0]) : char.ToLower(searchText[0]);
				int otherIndex = text.IndexOf(otherCase);
				if (otherIndex != -1)
				{
					result = otherIndex == 0 ? CompletionSet.MatchType.CaseInsensitivePrefix : CompletionSet.MatchType.CaseInsensitiveSubstring;
				}
				else
				{
					result = CompletionSet.MatchType.None;
				}
			}
			else
			{
				result = CompletionSet.MatchType.None;
			}
		}
		else
		{
			// Longer text is searched case-insensitively with the invariant culture first; a hit
			// is then retried case-sensitively to pick which kind it is.
			int insensitiveIndex = text.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase);
			if (insensitiveIndex != -1)
			{
				int sensitiveIndex = text.IndexOf(searchText, StringComparison.InvariantCulture);
				if (sensitiveIndex != -1)
				{
					result = sensitiveIndex == 0 ? CompletionSet.MatchType.CaseSensitivePrefix : CompletionSet.MatchType.CaseSensitiveSubstring;
				}
				else
				{
					result = insensitiveIndex == 0 ? CompletionSet.MatchType.CaseInsensitivePrefix : CompletionSet.MatchType.CaseInsensitiveSubstring;
				}
			}
			else if (char.ToLower(text[0]) == firstChar)
			{
				bool found = true;
				int position = 0;
				for( int i = 1; i < searchText.Length; i++ )
				{
					position = text.IndexOf(new string(searchText[i], 1), position + 1, StringComparison.InvariantCultureIgnoreCase);
					if (position == -1)
					{
						found = false;
						break;
					}
				}
				
				if (found)
				{
					bool caseMatches = false;
					if (searchText[0] == text[0])
					{
						caseMatches = true;
						int casePosition = 0;
						// The case-sensitive pass needs an exact first character and every later
						// character found in order with its exact case.
						for( int i = 1; i < searchText.Length; i++ )
						{
							casePosition = text.IndexOf(searchText[i], casePosition + 1);
							if (casePosition == -1)
							{
								caseMatches = false;
								break;
							}
						}
					}
					
					result = caseMatches ? CompletionSet.MatchType.CaseSensitiveScatter : CompletionSet.MatchType.CaseInsensitiveScatter;
				}
				else
				{
					result = CompletionSet.MatchType.None;
				}
			}
			else
			{
				result = CompletionSet.MatchType.None;
			}
		}
		
		// An exact-case prefix as long as the text means the whole text equals the search, as with
		// "Get" against "Get", and it is promoted to Best.
		if (result == CompletionSet.MatchType.CaseSensitivePrefix && text.Length == searchText.Length)
		{
			result = CompletionSet.MatchType.Best;
		}
		
		return result;
	}
	
	/// <summary>
	/// Retries without the category filter only when nothing matched, a real filter was set and
	/// some scored row carried a non-zero mask.
	/// </summary>
	public CompletionSet.SearchResult SearchWithFallback(string searchText, CompletionSet.SearchOptions options)
	{
		CompletionSet.SearchResult result = Search(searchText, options);
		if (result.Matches.IsNullOrEmpty())
		{
			if (result.Options.HasFilterFlags && result.FlagUnion != 0U)
			{
				// SearchOptions is a struct passed by value, so clearing the filter affects only
				// the retry and not the caller's copy.
				options.FilterFlags = 0U;
				result = Search(searchText, options);
			}
		}
		
		return result;
	}
	
	public struct CompletionMatch
	{
		public readonly int Index;
		public readonly CompletionSet.MatchType MatchKind;
		
		public CompletionMatch(int index, CompletionSet.MatchType matchKind)
		{
			Index = index;
			MatchKind = matchKind;
		}
		
		/// <summary>
		/// Index -1 is the sentinel SearchResult uses when there is no best match.
		/// </summary>
		public bool IsValid => Index >= 0;
	}
	
	public struct SearchOptions
	{
		public bool StrictMatch;
		public bool ExcludeHidden;
		public bool SortByFlag;
		public bool SortByPriority;
		public uint FilterFlags;
		
		public SearchOptions(bool strictMatch, bool excludeHidden, bool sortByFlag, bool sortByPriority, uint filterFlags)
		{
			StrictMatch = strictMatch;
			ExcludeHidden = excludeHidden;
			SortByFlag = sortByFlag;
			SortByPriority = sortByPriority;
			FilterFlags = filterFlags;
		}
		
		/// <summary>
		/// Both 0 and uint.MaxValue mean no filter, matching the check in Search.
		/// </summary>
		public bool HasFilterFlags => FilterFlags != 0U && !(FilterFlags == uint.MaxValue);
		
		/// <summary>
		/// Strict matching, hidden rows kept, no pre-sorting and no category filter.
		/// </summary>
		public static readonly CompletionSet.SearchOptions Default = new CompletionSet.SearchOptions(true, false, false, false, uint.MaxValue);
	}
	
	public struct SearchResult
	{
		public readonly string SearchText;
		public readonly CompletionSet.SearchOptions Options;
		public readonly List<CompletionSet.CompletionMatch> Matches;
		public readonly CompletionSet.CompletionMatch BestMatch;
		public readonly bool IsUnique;
		public readonly bool IsPrefixMatch;
		public readonly uint FlagUnion;
		public readonly int BestIndex;
		
		public SearchResult(string searchText, CompletionSet.SearchOptions options, List<CompletionSet.CompletionMatch> matches, int bestIndex, bool isUnique, bool isPrefixMatch, uint flagUnion)
		{
			SearchText = searchText;
			Options = options;
			Matches = matches;
			IsUnique = isUnique;
			IsPrefixMatch = isPrefixMatch;
			FlagUnion = flagUnion;
			// An out-of-range best index yields an invalid BestMatch and clears IsUnique and
			// IsPrefixMatch, so neither is true without a best match.
			if (Matches == null || bestIndex < 0 || bestIndex >= Matches.Count)
			{
				BestMatch = new CompletionSet.CompletionMatch(-1, CompletionSet.MatchType.None);
				IsUnique = IsPrefixMatch = false;
				BestIndex = -1;
				return;
			}
			
			BestMatch = Matches[bestIndex];
			BestIndex = bestIndex;
		}
		
		public int MatchCount => Matches?.Count ?? 0;
	}
	
	/// <summary>
	/// Search and SearchResult compare these with less-than, so the numeric order is the ranking.
	/// </summary>
	public enum MatchType
	{
		Best = 0,
		ExactString = Best,
		CaseSensitivePrefix = 1,
		CaseInsensitivePrefix = 2,
		CaseSensitiveSubstring = 3,
		CaseInsensitiveSubstring = 4,
		CaseSensitiveScatter = 5,
		CaseInsensitiveScatter = 6,
		None = 7,
	}
}
