using System;
using System.Linq;
using Xunit;

namespace MelriLor.Tests.Part008
{
	public class TextFilterTests
	{
		enum Mark { None, Hit }

		[Fact]
		public void FilterableCollectionKeepsTheItemsThatTheTypedFilterMatches()
		{
			var items = new FilterableCollection<string, string>((item, filter) => filter.Matches(item));
			items.SetItems(new[] { "main.c", "Makefile", "startup.s", "main.h" });
			Assert.Equal(4, items.FilteredItems.Length);

			items.TextFilter = "MAIN";
			Assert.Equal(new[] { "main.c", "main.h" }, items.FilteredItems);

			items.TextFilter = "^ma;-.h$";
			Assert.Equal(new[] { "main.c", "Makefile" }, items.FilteredItems);

			items.CustomFilter = s => s.Length > 6;
			Assert.Equal(new[] { "Makefile" }, items.FilteredItems);
		}

		[Fact]
		public void PatternsOfOnlyExclusionsMatchNothingAndEmptyTermsAreDropped()
		{
			Assert.False(TextFilterBase.CreateFilter("-abc").Matches("xyz"));
			Assert.True(TextFilterBase.CreateFilter("abc;;").Matches("xabcx"));
			Assert.True(TextFilterBase.CreateFilter("^main.c$").Matches("MAIN.C"));
			Assert.False(TextFilterBase.CreateFilter("^main.c$").Matches("main.cpp"));
			Assert.Null(TextFilterBase.CreateFilter(""));
		}

		[Fact]
		public void HighlightMergesOverlappingMatchesIntoOneRun()
		{
			var blocks = TextFilterBase.CreateFilter("ab;bc;^x").Highlight("xabcdab", typeof(Mark), (int)Mark.Hit).Blocks;
			Assert.Equal(new[] { "xabc", "d", "ab" }, blocks.Select(b => b.Text).ToArray());
			Assert.Equal(new[] { 1, 0, 1 }, blocks.Select(b => b.Type).ToArray());
		}
	}
}
