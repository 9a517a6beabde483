using System.Collections.ObjectModel;

namespace ApiCompatibility;

/// <summary>A read-only list over an array snapshot.</summary>
internal sealed class ReadOnlyArray<T>(T[] items) : ReadOnlyCollection<T>(items);

/// <summary>A read-only view of a list.</summary>
internal sealed class ReadOnlyListView<T>(IList<T> items) : ReadOnlyCollection<T>(items);
