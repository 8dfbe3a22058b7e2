/*
 * Stores items with positive weights and picks one at random in proportion to its weight. Each Add
 * appends the item and a running total of all weights so far, so the totals ascend strictly.
 * GetRandom draws a number in [0, total) and GetIndex binary-searches the totals for the item
 * whose range holds it. Items can only be added or cleared, not removed or searched, and
 * enumeration yields each item paired with its running total.
 */
using System;
using System.Collections.Generic;

namespace Brilarix.Server.Extensions;

public class WeightedList<T> : IList<Tuple<T, double>>
{
    /// <summary>
    /// Parallel to items: the entry at an index in cumulativeWeights is the sum of the weights of
    /// items 0 through that index.
    /// </summary>
    private readonly List<T> items;
    private readonly List<double> cumulativeWeights;

    public int Count => items.Count;
    public bool IsReadOnly => false;

    public Tuple<T, double> this[int index]
    {
        // Item2 here is the running total, not the item's own weight.
        get => Tuple.Create(items[index], cumulativeWeights[index]);
        // Item2 is stored as the running total as given and later totals are not shifted; GetIndex
        // needs the totals to stay ascending.
        set
        {
            items[index] = value.Item1;
            cumulativeWeights[index] = value.Item2;
        }
    }

    public WeightedList()
    {
        items = new();
        cumulativeWeights = new();
    }

    public T GetRandom()
    {
        if (items.Count == 0)
            throw new InvalidOperationException("No items in the weighted list.");

        var total = cumulativeWeights[^1];
        var rng = System.Random.Shared.NextDouble() * total;
        var idx = GetIndex(rng);

        return items[idx];
    }

    public int GetIndex(double value)
    {
        // Example: weights 2, 3, 5 give totals 2, 5, 10. A value of 4 is not found, so
        // BinarySearch returns the complement of 1, the first total above it, and item 1 is
        // chosen; exactly 2 maps to item 0. Clamping keeps values past 10 on the last item. On an
        // empty list [^1] throws.
        value = Math.Min(value, cumulativeWeights[^1]);

        var idx = cumulativeWeights.BinarySearch(value);

        if (idx < 0)
            idx = ~idx;

        return idx;
    }

    public IEnumerator<Tuple<T, double>> GetEnumerator()
    {
        return new Enumerator(this);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public struct Enumerator : IEnumerator<Tuple<T, double>>
    {
        private readonly WeightedList<T> _weightedList;
        private int _index;
        private Tuple<T, double> _current;

        public Tuple<T, double> Current => _current;

        object System.Collections.IEnumerator.Current => Current;

        public Enumerator(WeightedList<T> weightedList)
        {
            _weightedList = weightedList;
            _index = 0;
            _current = null;
        }

        public bool MoveNext()
        {
            if (_index < _weightedList.Count)
            {
                _current = _weightedList[_index];
                _index++;
                return true;
            }

            return false;
        }

        public void Dispose()
        {
        }

        public void Reset()
        {
            _index = 0;
            _current = null;
        }
    }

    public int IndexOf(Tuple<T, double> item)
    {
        throw new NotSupportedException();
    }

    public void Insert(int index, Tuple<T, double> item)
    {
        throw new NotSupportedException();
    }

    public void RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    public void Add(Tuple<T, double> item)
    {
        Add(item.Item1, item.Item2);
    }

    public void Add(T item, double weight)
    {
        // Strictly positive weights keep the totals strictly ascending, which the binary search
        // relies on.
        if (weight <= 0) throw new ArgumentException("Weight must be positive.");

        items.Add(item);

        var cumulativeWeight = cumulativeWeights.Count > 0 ? cumulativeWeights[^1] : 0;

        cumulativeWeights.Add(cumulativeWeight + weight);
    }

    public void Clear()
    {
        items.Clear();
        cumulativeWeights.Clear();
    }

    public bool Contains(Tuple<T, double> item)
    {
        throw new NotSupportedException();
    }

    public void CopyTo(Tuple<T, double>[] array, int arrayIndex)
    {
        throw new NotSupportedException();
    }

    public bool Remove(Tuple<T, double> item)
    {
        throw new NotSupportedException();
    }
}
