public partial class CaretNavigator
{
	/// <summary>
	/// Marks a line that is a group of cells, such as a row of a hex view, where the caret moves
	/// by cell.
	/// </summary>
	public interface IGroupNode
	{
	}
}
