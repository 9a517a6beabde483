using System.Collections;

namespace DorvaRo.Domain.Entities;

/// <summary>Shared column→slot layout for row shaping: built once per table and reused for
/// every row, since the name→slot mapping is identical across rows.</summary>
public sealed class RowSchema
{
    /// <summary>
    /// Width counts every name, duplicates included, so it can exceed Keys.Count (the ["id", "Id"]
    /// case gives Width 2 and one key).
    /// </summary>
    public int Width { get; }
    private readonly Dictionary<string, int> _index = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Distinct key names (first occurrence on duplicates) with their slot, for
    /// enumeration.</summary>
    internal readonly List<(string Key, int Slot)> Keys = new();

    /// <summary>Create a shape schema from ordered, unique column names.</summary>
    /// <param name="names">Column names in slot order.</param>
    public RowSchema(IReadOnlyList<string> names)
    {
        Width = names.Count;
        for (var i = 0; i < names.Count; i++)
        {
            // prev is the slot currently recorded for this name in Keys, because Keys and _index
            // are always updated together, so FindIndex finds the existing entry.
            if (_index.TryGetValue(names[i], out var prev))
            {
                // Duplicate column names (self-joins, expressions): the dictionary
                // surfaces only the last-written value, while the entry keeps its
                // first-occurrence name and position in the enumeration.
                var idx = Keys.FindIndex(x => x.Slot == prev);
                // Repoint the kept entry at the later slot so enumeration shows the same value a
                // lookup returns. For names ["id", "Id"], Keys ends as [("id", 1)] and both
                // lookups resolve to slot 1.
                Keys[idx] = (Keys[idx].Key, i);
            }
            else
            {
                Keys.Add((names[i], i));
            }
            // Always overwrite, so on duplicates a lookup resolves to the last occurrence.
            _index[names[i]] = i;
        }
    }

    /// <summary>Resolve the slot of a column by name.</summary>
    /// <param name="name">Column name (case-insensitive).</param>
    /// <param name="slot">The slot index when found.</param>
    /// <returns><see langword="true"/> when the column exists.</returns>
    public bool TryGetSlot(string name, out int slot) => _index.TryGetValue(name, out slot);
}

/// <summary>
/// Zero-copy dictionary view over a data reader's current row. Reads go straight to the values
/// array; only overlay writes (keys outside the schema) allocate a separate dictionary.
/// </summary>
public sealed class RowDictionary : IDictionary<string, object>
{
    private readonly RowSchema _schema;
    private readonly object[] _values;
    private Dictionary<string, object>? _extra;

    /// <summary>Create a row view over a reused values array; the schema must match its width.</summary>
    /// <param name="schema">Column layout.</param>
    /// <param name="values">Row values in slot order (reused across rows by the reader pump).</param>
    public RowDictionary(RowSchema schema, object[] values)
    {
        // The length is checked against Width, not against the distinct key count, because every
        // slot index up to Width - 1 is addressed.
        if (values.Length != schema.Width)
        {
            throw new ArgumentException(
                "RowDictionary values length must match schema width", nameof(values));
        }
        _schema = schema;
        _values = values;
    }

    /// <summary>Gets or sets a column value; reads of a missing column throw KeyNotFound like a dictionary.</summary>
    public object this[string key]
    {
        get
        {
            if (!TryGetValue(key, out var v))
            {
                throw new KeyNotFoundException(key);
            }
            return v;
        }
        set
        {
            // A schema column is written into the reused values array, so the write is lost when
            // the next row is loaded. Only names outside the schema go to the overlay.
            if (_schema.TryGetSlot(key, out var slot)) { _values[slot] = value; return; }
            (_extra ??= new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase))[key] = value;
        }
    }

    /// <summary>Resolve a column value, falling back to the overlay for added columns.</summary>
    /// <param name="key">Column name (case-insensitive).</param>
    /// <param name="value">The value when found.</param>
    /// <returns><see langword="true"/> when the column exists.</returns>
    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out object value)
    {
        // The schema is checked before the overlay. The setter never puts a schema name in the
        // overlay, so the two never hold the same key.
        if (_schema.TryGetSlot(key, out var slot)) { value = _values[slot]; return true; }
        if (_extra != null) return _extra.TryGetValue(key, out value);
        value = null; return false;
    }

    /// <summary>Whether the column exists.</summary>
    /// <param name="key">Column name (case-insensitive).</param>
    /// <returns><see langword="true"/> when present.</returns>
    public bool ContainsKey(string key) =>
        _schema.TryGetSlot(key, out _) || (_extra?.ContainsKey(key) ?? false);

    /// <summary>Number of columns (slot plus overlay).</summary>
    public int Count => _schema.Keys.Count + (_extra?.Count ?? 0);
    /// <summary>Column names (slot plus overlay).</summary>
    public ICollection<string> Keys => this.Select(kv => kv.Key).ToList();
    /// <summary>Column values (slot plus overlay).</summary>
    public ICollection<object> Values => this.Select(kv => kv.Value).ToList();
    /// <summary>Always writable.</summary>
    public bool IsReadOnly => false;
    /// <summary>Add an overlay column; adding an existing key throws like a dictionary.</summary>
    /// <param name="key">Column name.</param>
    /// <param name="value">Column value.</param>
    public void Add(string key, object value) { if (ContainsKey(key)) throw new ArgumentException("Key already present: " + key, nameof(key)); this[key] = value; }
    /// <summary>Add a key/value pair (overlay semantics, like <see cref="Add(string, object)"/>).</summary>
    /// <param name="item">The pair to add.</param>
    public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
    /// <summary>Remove overlay columns; slot columns cannot be removed.</summary>
    /// <param name="key">Column name.</param>
    /// <returns><see langword="true"/> when the overlay column was removed.</returns>
    public bool Remove(string key)
    {
        // This throws rather than returning false, because a slot cannot be dropped without
        // changing the shared schema.
        if (_schema.TryGetSlot(key, out _)) throw new NotSupportedException("Cannot remove a column-slot key");
        return _extra?.Remove(key) ?? false;
    }
    /// <summary>Remove an exact key/value pair (slot columns cannot be removed).</summary>
    /// <param name="item">The pair to remove.</param>
    /// <returns><see langword="true"/> when removed.</returns>
    public bool Remove(KeyValuePair<string, object> item) => Contains(item) && Remove(item.Key);
    /// <summary>Not supported: slot columns cannot be cleared.</summary>
    /// <exception cref="NotSupportedException">Always.</exception>
    public void Clear() => throw new NotSupportedException("RowDictionary cannot be cleared");
    /// <summary>Exact key/value pair membership.</summary>
    /// <param name="item">The pair to look for.</param>
    /// <returns><see langword="true"/> when an equal pair exists.</returns>
    public bool Contains(KeyValuePair<string, object> item) =>
        TryGetValue(item.Key, out var v) && Equals(v, item.Value);
    /// <summary>Copy pairs into an array from an index.</summary>
    /// <param name="array">Destination array.</param>
    /// <param name="arrayIndex">Start index.</param>
    public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
    { foreach (var kv in this) array[arrayIndex++] = kv; }

    /// <summary>Enumerate slot columns in order, then overlay columns.</summary>
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        // Yield one pair per distinct name. A slot shadowed by a later duplicate is never
        // enumerated, which keeps the total equal to Count.
        foreach (var (k, s) in _schema.Keys) yield return new(k, _values[s]);
        if (_extra != null) foreach (var kv in _extra) yield return kv;
    }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
