// Stand-in for the maker's BaseLibrary (not available from any registry): only the members the project calls.
using System.Collections;

namespace BaseLibrary.Collections;

/// <summary>
/// Map from int keys to references, kept in key order. Its members lock, so several threads can use it;
/// the *Unsafe members do not. Enumeration goes over a snapshot of the pairs in key order.
/// </summary>
public class OrderedRefMap<T> : IEnumerable<KeyValuePair<int, T>> where T : class
{
    private readonly SortedDictionary<int, T> map = new();
    private readonly object gate = new();

    public T this[int key]
    {
        get
        {
            lock (this.gate)
                return this.map[key];
        }
    }

    public int Count
    {
        get
        {
            lock (this.gate)
                return this.map.Count;
        }
    }

    public IEnumerable<int> OrderedKeys
    {
        get
        {
            lock (this.gate)
                return this.map.Keys.ToArray();
        }
    }

    public IEnumerable<T> OrderedValues
    {
        get
        {
            lock (this.gate)
                return this.map.Values.ToArray();
        }
    }

    public bool TryAdd(int key, T value)
    {
        lock (this.gate)
            return this.map.TryAdd(key, value);
    }

    public bool ContainsKey(int key)
    {
        lock (this.gate)
            return this.map.ContainsKey(key);
    }

    public bool ContainsKeyUnsafe(int key) => this.map.ContainsKey(key);

    public void RemoveUnsafe(int key) => this.map.Remove(key);

    public void Clear()
    {
        lock (this.gate)
            this.map.Clear();
    }

    public List<int> GetKeysList()
    {
        lock (this.gate)
            return this.map.Keys.ToList();
    }

    /// <summary>Replaces the content with the given pairs (null arrays leave it empty).</summary>
    public void SetFromOrdered(int[] keys, T[] values)
    {
        lock (this.gate)
        {
            this.map.Clear();
            for (int i = 0; i < keys?.Length && i < values?.Length; i++)
                this.map[keys[i]] = values[i];
        }
    }

    public IEnumerator<KeyValuePair<int, T>> GetEnumerator()
    {
        KeyValuePair<int, T>[] pairs;
        lock (this.gate)
            pairs = this.map.ToArray();
        return ((IEnumerable<KeyValuePair<int, T>>)pairs).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
