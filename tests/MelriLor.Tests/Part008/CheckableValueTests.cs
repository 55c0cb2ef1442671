using Xunit;

namespace MelriLor.Tests.Part008
{
	public class CheckableValueTests
	{
		[Fact]
		public void UncheckedIntReadsAsTheDefaultAndKeepsTheShownNumber()
		{
			int calls = 0;
			var value = new CheckableInt(v => calls++, -1, 0);
			value.Value = 7;
			Assert.True(value.IsChecked);
			Assert.Equal(7, value.Value);

			value.SetValue(-1, true);
			Assert.False(value.IsChecked);
			Assert.Equal(-1, value.Value);
			Assert.Equal(7, value.DisplayValue);

			int before = calls;
			value.IsChecked = true;
			Assert.Equal(7, value.Value);
			Assert.Equal(before + 1, calls);
		}
	}
}
