using System.Collections;

namespace DorvaRo.Application.Services;

/// <summary>A read-only list of exactly one item, for calls that take a list but get a single value.</summary>
internal sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
