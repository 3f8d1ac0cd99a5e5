using System.Collections.ObjectModel;

namespace Jalteza.App.ViewModels;

/// <summary>
/// An ObservableCollection that holds at most the capacity given to its constructor when rows come
/// in through InsertCapped.
/// </summary>
public sealed class ObservableCollectionCapped<T> : ObservableCollection<T>
{
    private readonly int _capacity;

    public ObservableCollectionCapped(int capacity)
    {
        _capacity = capacity;
    }

    /// <summary>
    /// Inserts, then drops rows from the far end until Count is within the capacity; new rows go in
    /// at 0, so the far end holds the oldest.
    /// </summary>
    public void InsertCapped(int index, T item)
    {
        Insert(index, item);
        while (Count > _capacity)
        {
            RemoveAt(Count - 1);
        }
    }
}
