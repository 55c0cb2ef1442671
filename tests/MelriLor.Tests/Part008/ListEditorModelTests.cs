using System;
using System.Collections;
using Dravidor.GUI.Portable.FilesAndLists;
using Xunit;

namespace MelriLor.Tests.Part008
{
	public class ListEditorModelTests
	{
		[Fact]
		public void FlaggedListParsesEditsAndReportsTheWholeList()
		{
			string[] reported = null;
			var model = new ListEditorModel(new[] { "+a", "b", "-c" }, ListType.StringWithFlag, ';', v => reported = v, null, null);
			Assert.Null(reported);
			Assert.Equal("+a;-b;-c", model.ToString());

			((ListEditorModel.Item.StringWithFlagItem)model.Items[1]).Flag = true;
			Assert.Equal(new[] { "+a", "+b", "-c" }, reported);
		}

		[Fact]
		public void KeyValueItemsSplitAtTheFirstEqualsSign()
		{
			var model = new ListEditorModel(new[] { "a=b=c", "d=", "e" }, ListType.Variable, ',', null, null, null);
			Assert.Equal(new[] { "a=b=c", "d", "e" }, model.GetValues());
			Assert.Equal("b=c", ((ListEditorModel.Item.KeyValueItem)model.Items[0]).Value);
		}

		[Fact]
		public void MovingSelectedItemsKeepsAContiguousBlockTogether()
		{
			string[] reported = null;
			var model = new ListEditorModel(new[] { "1", "2", "3", "4" }, ListType.String, ';', v => reported = v, null, null);
			model.SetSelection(new ArrayList { model.Items[1], model.Items[2] }, null);
			model.MoveSelected(true);
			Assert.Equal(new[] { "2", "3", "1", "4" }, reported);
		}
	}
}
