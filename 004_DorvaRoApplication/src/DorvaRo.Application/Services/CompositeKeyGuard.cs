using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services;

/// <summary>
/// Checks how the configured key columns relate to a table's composite primary key.
/// </summary>
public static class CompositeKeyGuard
{
	/// <summary>
	/// For a primary key of two or more columns that shares at least one column with the
	/// key list, the primary key columns missing from the key list (case-insensitive);
	/// otherwise empty.
	/// </summary>
	public static IReadOnlyList<string> MissingPkColumns(IReadOnlyList<ColumnSchema> columns, IReadOnlyList<string> keyColumns)
	{
		var pk = PrimaryKey(columns);
		// Empty for a single-column primary key, or when no key column belongs to the primary key.
		// Example: primary key (a, b, c) with keys (a, x) gives (b, c).
		return pk.Count >= 2 && keyColumns.Any(k => pk.Contains(k, StringComparer.OrdinalIgnoreCase)) // at least one key
			? [.. pk.Where(p => !keyColumns.Contains(p, StringComparer.OrdinalIgnoreCase))]
			: [];
	}

	// True when the table has a primary key and every one of its columns is in the key list
	// (case-insensitive). Extra key columns outside the primary key are fine.
	public static bool CoversPrimaryKey(IReadOnlyList<ColumnSchema> columns, IReadOnlyList<string> keyColumns)
	{
		var pk = PrimaryKey(columns);
		// A table without a primary key always yields false, even for an empty key list.
		return pk.Count > 0 && pk.All(k => keyColumns.Contains(k, StringComparer.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Source columns of the mapped key mappings, in mapping order, when more than one is
	/// marked as key; otherwise null.
	/// </summary>
	public static List<string>? MarkedKeys(IEnumerable<ColumnMapping>? mappings)
	{
		// Null mappings give null. A single marked key also gives null, because only lists of two
		// or more are returned.
		var keys = mappings?.Where(m => m.IsMapped && m.IsKey).Select(m => m.SourceColumn).ToList();
		return keys is { Count: > 1 } ? keys : null;
	}

	/// <summary>Names of the primary key columns, in column order.</summary>
	public static List<string> PrimaryKey(IReadOnlyList<ColumnSchema> columns) =>
		[.. columns.Where(c => c.IsPrimaryKey).Select(c => c.ColumnName)];

	/// <summary>True for the sync modes that need to identify each row by its key.</summary>
	public static bool NeedsRowIdentity(SyncMode mode) =>
		mode is SyncMode.Upsert or SyncMode.InsertNew or SyncMode.UpdateOnly;

	/// <summary>True for the target engines whose writes go by the real primary key.</summary>
	public static bool WritesByRealPrimaryKey(DatabaseType target) =>
		target is DatabaseType.MySql or DatabaseType.MariaDb;
}
