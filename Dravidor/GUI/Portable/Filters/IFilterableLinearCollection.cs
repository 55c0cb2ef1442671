/*
 * Adds an array of filtered items of type T to a filter controller.
 */
namespace Dravidor.GUI.Portable.Filters
{
	public interface IFilterableLinearCollection<T> : IFilterController
	{
		T[] FilteredItems { get; }
	}
}
