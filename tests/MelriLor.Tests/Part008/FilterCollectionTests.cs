using Xunit;

namespace MelriLor.Tests.Part008
{
	public class FilterCollectionTests
	{
		[Fact]
		public void DisabledCategoriesStopMatchingAndTheSummaryCountsTheRest()
		{
			var filters = new FilterCollection<int, string>("kinds");
			filters.Add("even", "e", v => v % 2 == 0);
			filters.Add("big", "b", 10, (v, limit) => v > limit);
			int changes = 0;
			filters.Changed += (s, e) => changes++;

			Assert.True(filters.MatchesAny(3 * 2));
			filters.Filters[0].IsEnabled = null;
			Assert.False(filters.MatchesAny(6));
			Assert.True(filters.MatchesAny(11));
			Assert.Equal("1/2 kinds", filters.Summary);
			Assert.Equal(1, changes);
		}
	}
}
