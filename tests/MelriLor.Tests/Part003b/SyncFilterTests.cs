using System.Linq;
using ManagedLibSSH2.QuickSync;
using Xunit;

namespace MelriLor.Tests.Part003b
{
	public class SyncFilterTests
	{
		static QuickSyncAction? FirstMatch(SyncFilterRule[] filters, string path)
		{
			var hit = filters.FirstOrDefault(f => f.Matches(path));
			return hit.Pattern == null ? (QuickSyncAction?)null : hit.Action;
		}

		[Fact]
		public void ExcludeMasksDropMatchingFilesAndKeepTheRest()
		{
			var filters = SyncFilterRule.ParseExcludes(new[] { "*.o", "obj;*.tmp", "build/*.log" }, true);

			Assert.Equal(QuickSyncAction.Exclude, FirstMatch(filters, "src/deep/main.O"));
			Assert.Equal(QuickSyncAction.Exclude, FirstMatch(filters, "x/obj"));
			Assert.Equal(QuickSyncAction.Exclude, FirstMatch(filters, "a.tmp"));
			Assert.Equal(QuickSyncAction.Exclude, FirstMatch(filters, "build/run.log"));
			Assert.Equal(QuickSyncAction.Include, FirstMatch(filters, "build/sub/run.log"));
			Assert.Equal(QuickSyncAction.Include, FirstMatch(filters, "src/main.c"));
		}
	}
}
