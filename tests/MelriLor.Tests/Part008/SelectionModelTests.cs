using System.Collections.ObjectModel;
using Xunit;

namespace MelriLor.Tests.Part008
{
	/// <summary>
	/// The index selection that HyperListBox keeps over its items: the multi-selection set that
	/// Control and Shift clicks edit, and the trackers that keep the selection across changes.
	/// </summary>
	public class SelectionModelTests
	{
		[Fact]
		public void ClicksToggleItemsAndShiftExtendsARangeFromTheAnchor()
		{
			var items = new ObservableCollection<string> { "a", "b", "c", "d", "e" };
			var model = new SelectionModel(items);
			var selection = model.GetItem(new NavigationTarget.IndexTarget(1)).Snapshot();

			Assert.True(selection.Add(model.GetItem(new NavigationTarget.IndexTarget(3)), false));
			Assert.False(selection.Add(model.GetItem(new NavigationTarget.IndexTarget(3)), false));
			selection.RemoveWhere(model.GetItem(new NavigationTarget.IndexTarget(4)), item => (string)item != "c", true);
			Assert.Equal(new object[] { "b", "d", "e" }, Sorted(selection.Items));

			selection.Clear();
			Assert.Equal(new object[] { "e" }, selection.Items);
			Assert.Null(model.GetItem(new NavigationTarget.IndexTarget(5)));
			Assert.Equal("e", model.GetItem(new NavigationTarget.EdgeTarget(Side.Right)).Tag);
		}

		[Fact]
		public void TrackersFollowTheItemOrClampToTheShrunkenList()
		{
			var items = new ObservableCollection<string> { "a", "b", "c" };
			var model = new SelectionModel(items);
			var byItem = model.GetItem(new NavigationTarget.IndexTarget(2)).Resolve(FocusState.Focused, "item");
			var byIndex = model.GetItem(new NavigationTarget.IndexTarget(2)).Resolve(FocusState.Unfocused, "index");

			items.Insert(0, "z");
			Assert.Equal("c", byItem.Suspend().Tag);
			Assert.Equal("b", byIndex.Suspend().Tag);

			items.Remove("c");
			items.RemoveAt(2);
			Assert.Null(byItem.Suspend());
			Assert.Equal("a", byIndex.Suspend().Tag);
			Assert.Equal(3, model.Version);
		}

		static object[] Sorted(object[] items)
		{
			System.Array.Sort(items);
			return items;
		}
	}
}
