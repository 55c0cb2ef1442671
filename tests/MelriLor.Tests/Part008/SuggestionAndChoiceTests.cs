using System.Collections.Generic;
using Xunit;

namespace MelriLor.Tests.Part008
{
	public class SuggestionAndChoiceTests
	{
		[Fact]
		public void SymbolFilterListsPrefixMatchesBeforeContainsMatches()
		{
			var timer = new CompletionSuggestion { Label = "Timer", InsertText = "Timer" };
			var start = new CompletionSuggestion { Label = "startTime", InsertText = "startTime" };
			var other = new CompletionSuggestion { Label = "Count", InsertText = "Count" };
			var filter = new SymbolSuggestionFilter(new List<CompletionSuggestion> { start, other, timer });

			var result = filter.ProcessKey("Tim", 3, null);
			Assert.True(result.Handled);
			Assert.Equal(new[] { timer, start }, filter.FilteredSuggestions);

			Assert.False(filter.ProcessKey("xyz", 3, null).Handled);
			Assert.Null(filter.FilteredSuggestions);

			string text = "Ti";
			int caret = 2;
			filter.InsertCharacter(ref text, ref caret, timer, '.');
			Assert.Equal("Timer", text);
			Assert.Equal(5, caret);
		}

		[Fact]
		public void CheckingOneRadioItemUnchecksTheOthers()
		{
			var group = new RadioGroup<string>(new[] { "a", "b", "c" }, "a");
			string reported = null;
			group.SelectionChanged += (s, v) => reported = v;

			((ICheckableValue)group.Items[2]).IsChecked = true;
			Assert.Equal("c", group.Selected);
			Assert.Equal("c", reported);
			Assert.False(group.Items[0].IsChecked);

			group.Selected = "none";
			Assert.Null(group.Selected);
		}
	}
}
