/*
 * Filters a CompletionSet through mutable search options and builds toggle buttons that edit those
 * options. ComputeFilter caches the last search and reruns SearchWithFallback only when the text
 * or options differ. It then compares the new matches with the list last handed to UpdatePrevious
 * to report whether the visible list changed. Callers therefore pass each shown result to
 * UpdatePrevious, or comparisons run against an older list. Buttons are built fresh on each
 * request: fixed setting toggles, plus one button per category that toggles a bit in
 * Options.FilterFlags. Dispose marks the filter disposed and raises Disposed.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Suggestions;
using System;
using System.Collections.Generic;
using System.Linq;

public class SuggestionFilter : IDisposable
{
	/// <summary>
	/// Buttons mutate this in place; because the cached result's options are compared with Equals,
	/// any change forces a new search on the next ComputeFilter.
	/// </summary>
	public CompletionSet.SearchOptions Options;
	public readonly CompletionSet Source;
	bool suggestWhileTyping;
	bool isDisposed;

	/// <summary>
	/// current is the last search result and previous is the last list passed to UpdatePrevious;
	/// both start as defaults with null Matches.
	/// </summary>
	CompletionSet.SearchResult current, previous;

	public IRowCollection Categories { get { return Source.Source; } }
	public ILogger2 Logger { get { return Source.Logger; } }

	public SuggestionFilter(CompletionSet source)
	{
		Options = CompletionSet.SearchOptions.Default;
		Source = source;
	}
	public bool SuggestWhileTyping { get { return suggestWhileTyping; } set { suggestWhileTyping = value; } }

	public ICategoryFilterButton[] GetFilterButtons(bool forShortInvocation)
	{
		return FilterButtons.CreateButtons(this, forShortInvocation);
	}

	public event EventHandler Disposed;
	public bool IsDisposed
	{
		get
		{
			return isDisposed;
		}
		private set
		{
			isDisposed = value;
		}
	}

	public virtual void Dispose()
	{
		IsDisposed = true;
		this.Disposed?.Invoke(this, EventArgs.Empty);
	}

	public FilterResult ComputeFilter(string determinedEnclosingMethodName)
	{
		// A search runs only when there is no cached result, the text differs, or the options
		// differ; otherwise the cached result is reused.
		if (current.Matches == null || current.SearchText != determinedEnclosingMethodName || !current.Options.Equals(Options))
			current = Source.SearchWithFallback(determinedEnclosingMethodName, Options);
		// This is true when matches exist but the result's own options carry no filter flags while
		// the requested ones do. It is returned as FilterResult.IsNewFilter.
		var showPersistentHint = !current.Matches.IsNullOrEmpty() && !current.Options.HasFilterFlags && Options.HasFilterFlags;
		var areListsDifferent = false;
		// Differing counts mark a change at once. Equal counts lead to an element-by-element
		// Equals check that stops at the first mismatch; for example, previous [a,b] and current
		// [a,c] differ at index 1.
		if (current.Matches?.Count != previous.Matches?.Count)
			areListsDifferent = true;
		else
			for (int i = 0; i < current.Matches.Count; i++)
				if (!previous.Matches[i].Equals(current.Matches[i]))
				{
					areListsDifferent = true;
					break;
				}
		return new FilterResult(current, areListsDifferent, showPersistentHint);
	}
	public void UpdatePrevious(FilterResult result)
	{
		// Recording the shown list makes the next ComputeFilter report changes relative to it.
		previous = result.List;
	}

	private static class FilterButtons
	{
		/// <summary>
		/// For example, ("x", true) gives "Show x" and ("x", false) gives "x".
		/// </summary>
		static string WithShowPrefix(string textWhenClosed, bool show)
		{
			if (show)
				textWhenClosed = "Show " + textWhenClosed;
			return textWhenClosed;
		}

		public static ICategoryFilterButton[] CreateButtons(SuggestionFilter filter, bool forShortInvocation)
		{
			// forShortInvocation picks the shorter labels, and the chars are access keys. The 'a'
			// button is inverted only for the long form: checked there means ExcludeHidden is
			// false, which matches "Show inaccessible members".
			List<ICategoryFilterButton> buttons = new List<ICategoryFilterButton>
			{
				new SettingFilterButton(filter, forShortInvocation ? "suggestion popup when typing" : "Suggest names as you type them", 'q', SpecialCategoryIcon.Event,
				a => a.SuggestWhileTyping, (a, v) => a.SuggestWhileTyping = v),
				new SettingFilterButton(filter, WithShowPrefix("non-inherited members first", !forShortInvocation), 'i', SpecialCategoryIcon.UpOrange, a => a.Options.SortByFlag, (a, v) => a.Options.SortByFlag = v),
				new SettingFilterButton(filter, forShortInvocation ? "compatible items" : "Show members with compatible types first", 'z',
				SpecialCategoryIcon.GreenLED, a => a.Options.SortByPriority, (a, v) => a.Options.SortByPriority = v),
				new SettingFilterButton(filter, forShortInvocation ? "items matching typed text" : "Filter suggestions based on typed text", 'h',
				SpecialCategoryIcon.Filter, a => a.Options.StrictMatch, (a, v) => a.Options.StrictMatch = v),
				new SettingFilterButton(filter, forShortInvocation ? "accessible items" : "Show inaccessible members", 'a', SpecialCategoryIcon.Lock, a => a.Options.ExcludeHidden,
					(a, v) => a.Options.ExcludeHidden = v, !forShortInvocation),
			};
			// Each category child adds a kind button; its "Show " prefix is used only for the long
			// form.
			foreach (var c in filter.Categories.Children.EnsureNotNull())
				buttons.Add(new MemberKindFilterButton(filter, c, !forShortInvocation));
			return buttons.ToArray();
		}

		class SettingFilterButton : ICategoryFilterButton
		{
			readonly SuggestionFilter filter;
			readonly Func<SuggestionFilter, bool> getter;
			readonly Action<SuggestionFilter, bool> setter;
			readonly bool inverted;
			readonly Enum icon;
			readonly string text;
			object tag;
			readonly char accessKey;

			public SettingFilterButton(SuggestionFilter s, string tc, char ak, Enum ic, Func<SuggestionFilter, bool> getter, Action<SuggestionFilter, bool> setter, bool inverted = false)
			{
				filter = s;
				icon = ic;
				text = tc;
				accessKey = ak;
				this.getter = getter;
				this.setter = setter;
				this.inverted = inverted;
			}

			/// <summary>
			/// Returns the value unchanged when not inverted and negated when inverted; for
			/// example, with inverted true, true becomes false. Since the operation undoes itself,
			/// the getter and setter both use it.
			/// </summary>
			bool ApplyInversion(bool isChecked)
			{
				return isChecked == !inverted;
			}

			public Enum Icon
			{
				get
				{
					return icon;
				}
			}

			public string Text
			{
				get
				{
					return text;
				}
			}

			public bool IsChecked
			{
				get
				{
					return ApplyInversion(getter(filter));
				}

				set
				{
					// Setting the value it already shows is a no-op, so the setter runs only on a
					// real change.
					if (value == ApplyInversion(getter(filter)))
						return;
					setter(filter, ApplyInversion(value));
				}
			}

			public object Tag
			{
				get
				{
					return tag;
				}

				set
				{
					tag = value;
				}
			}

			public char AccessKey
			{
				get
				{
					return accessKey;
				}
			}

			public bool IsVisible
			{
				get
				{
					return true;
				}
			}
		}

		class MemberKindFilterButton : ICategoryFilterButton
		{
			readonly SuggestionFilter filter;
			readonly IFormattedValue info;
			readonly bool showPrefix;
			/// <summary>
			/// The category's Length serves as this button's bit mask within FilterFlags.
			/// </summary>
			uint flag;
			object tag;

			public MemberKindFilterButton(SuggestionFilter pp, IFormattedValue info, bool show)
			{
				filter = pp;
				this.info = info;
				showPrefix = show;
				flag = info.Length;
			}

			public Enum Icon
			{
				get
				{
					return info.Kind;
				}
			}

			public string Text
			{
				get
				{
					return (showPrefix ? "Show " : "") + info.Text;
				}
			}

			public char AccessKey
			{
				get
				{
					return info.Separator;
				}
			}

			public bool IsChecked
			{
				get
				{
					return (filter.Options.FilterFlags & flag) != 0;
				}

				set
				{
					if (value == IsChecked)
						return;
					// Only this button's bits are set or cleared; other categories' bits are kept.
					if (value)
						filter.Options.FilterFlags |= flag;
					else
						filter.Options.FilterFlags &= ~flag;
				}
			}

			public object Tag
			{
				get
				{
					return tag;
				}

				set
				{
					tag = value;
				}
			}

			public bool IsVisible
			{
				get
				{
					// The button is visible only when at least one bit of its mask appears in the
					// current result's FlagUnion.
					return (filter.current.FlagUnion & flag) != 0;
				}
			}
		}
	}

	public struct MatchItem
	{
		public readonly int Index;

		public readonly bool IsPreferred;

		public readonly CompletionSet.SearchResult list;

		/// <summary>
		/// A missing list or an out-of-range index yields a placeholder match with index -1 and
		/// MatchType.None instead of throwing.
		/// </summary>
		public CompletionSet.CompletionMatch Match
		{
			get
			{
				if (list.Matches != null && Index >= 0 && Index < list.Matches.Count)
					return list.Matches[Index];
				else
					return new CompletionSet.CompletionMatch(-1, CompletionSet.MatchType.None);
			}
		}

		public MatchItem(CompletionSet.SearchResult result, int index, bool matchesExactly)
		{
			Index = index;
			IsPreferred = matchesExactly;
			list = result;
		}

		/// <summary>
		/// The copy keeps the list but resets IsPreferred to false.
		/// </summary>
		public MatchItem WithIndex(int index)
		{
			return new MatchItem(list, index, false);
		}
	}

	public struct FilterResult
	{
		public readonly bool ListChanged;

		public readonly bool IsNewFilter;

		public CompletionSet.SearchResult List;

		/// <summary>
		/// Selection points at the result's BestIndex and is marked preferred only when the result
		/// is not a prefix match.
		/// </summary>
		public MatchItem Selection { get { return new MatchItem(List, List.BestIndex, !List.IsPrefixMatch); } }

		public FilterResult(CompletionSet.SearchResult result, bool listChanged, bool isNewFilter)
		{
			List = result;
			ListChanged = listChanged;
			IsNewFilter = isNewFilter;
		}
	}
}
