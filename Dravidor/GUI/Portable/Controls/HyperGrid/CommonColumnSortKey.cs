/*
 * Names the keys a grid column can sort by, with None as zero.
 */
namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	public enum CommonColumnSortKey
	{
		None,
		Name,
		Location,
		Timestamp,
		Count,
		Symbol,
		Level
	}
}
