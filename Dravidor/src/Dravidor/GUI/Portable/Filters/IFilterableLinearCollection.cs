/*
 * A filter controller that also exposes the items that pass its filter.
 */
namespace Dravidor.GUI.Portable.Filters
{
    public interface IFilterableLinearCollection<T> : IFilterController
    {
        T[] FilteredItems { get; }
    }
}
