using System.Collections.Generic;
using System.Globalization;

using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Services;

/// <summary>
/// Builds the SQL script for a set of row edits, both as a readable preview and as
/// executable statements. Every statement locates its row by the key columns and the
/// comparable original values; when executed, values are bound as parameters and are
/// never spliced into the SQL.
/// </summary>
public static class DataEditScript
{
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	// Invariant date/time text with up to seven fraction digits.
	private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

	/// <summary>Builds one statement per edit, grouped by kind: removals, then additions,
	/// then modifications. <paramref name="schema"/> is the target table's schema.</summary>
	public static IReadOnlyList<DataEditStatement> Build(
		ISqlDialect dialect, string table, string keyColumn,
		IReadOnlyList<ColumnSchema> schema, IEnumerable<DataEdit> edits)
	{
		// Materialized once so that each of the three passes filters the same list.
		var ordered = edits.ToList();
		var keys = KeyList.Split(keyColumn);
		var statements = new List<DataEditStatement>();
		// Statements come out grouped by kind in this fixed order, not in the order the edits were
		// given.
		foreach (var kind in new[] { DataEditKind.Delete, DataEditKind.Insert, DataEditKind.Update, })
			foreach (var edit in ordered.Where(e => e.Kind == kind))
				// An added row without values produces no statement.
				if (kind != DataEditKind.Insert || edit.Values.Count > 0)
					statements.Add(One(dialect, dialect.QuoteIdentifier(table), keys, schema, edit));
		return statements;
	}

	private static DataEditStatement One(
		ISqlDialect d, string table, IReadOnlyList<string> keys,
		IReadOnlyList<ColumnSchema> schema, DataEdit e)
	{
		// Only the executable pass adds to this list, because preview and NULL values return
		// before Add. Placeholder i therefore matches list entry i.
		var parameters = new List<(string Name, object? Value)>();
		// The preview shows literal values; the executable form binds each value as a parameter.
		string Sql(bool preview)
		{
			string Param(string name, object? v)
			{
				// Nulls become a literal NULL and take no parameter slot.
				if (v is null or DBNull) return "NULL";
				if (preview) return PreviewLiteral(d, v);
				parameters.Add((name, v));
				return d.ParamName(parameters.Count - 1);
			}
			string Predicate() => string.Join(" AND ", KeyPredicate(keys, schema, e.Original).Select(o =>
			{
				var v = Original(e.Original, o);
				// A null original uses IS NULL, since "= NULL" never matches in SQL.
				return v is null or DBNull
					? d.QuoteIdentifier(o) + " IS NULL"
					: d.QuoteIdentifier(o) + " = " + Param(o, Original(e.Original, o));
			}));
			return e.Kind switch
			{
				DataEditKind.Delete => "DELETE FROM " + table + " WHERE " + Predicate(),
				DataEditKind.Insert => "INSERT INTO " + table + " (" + string.Join(", ", e.Values.Select(kv => d.QuoteIdentifier(kv.Key))) + ") VALUES ("
					+ string.Join(", ", e.Values.Select(kv => Param(kv.Key, kv.Value))) + ")",
				_ => "UPDATE " + table + " SET "
					+ string.Join(", ", e.Values.Select(kv => d.QuoteIdentifier(kv.Key) + " = " + Param(kv.Key, kv.Value)))
					+ " WHERE " + Predicate(),
			};
		}
		var preview = Sql(true) + ";";
		return new(e.Kind, Sql(false), parameters.ToList(), preview);
	}

	/// <summary>Columns that locate the row: all key columns first, then every other
	/// target column present in the original row whose values compare reliably.</summary>
	private static IEnumerable<string> KeyPredicate(
		IReadOnlyList<string> keys, IReadOnlyList<ColumnSchema> target, IDictionary<string, object?> original)
	{
		foreach (var key in keys)
			yield return key;
		foreach (var column in target)
		{
			// Key columns were already yielded. Columns missing from the original row cannot be
			// compared and are skipped.
			if (keys.Contains(column.ColumnName, StringComparer.OrdinalIgnoreCase) || !HasColumn(original, column.ColumnName)) continue;
			var cat = ColumnType.Categorize(column);
			// Exact "numeric" columns on these engines are always compared.
			var exactNumeric = cat == TypeCategory.Decimal && column.DataType.Equals("numeric", StringComparison.OrdinalIgnoreCase) &&
				column.Engine is DatabaseType.PostgreSql or DatabaseType.TimescaleDb;
			// Any type name containing "char" is left out of the predicate unless it is the
			// exact-numeric case.
			var textTyped = column.DataType.Contains("char", StringComparison.OrdinalIgnoreCase);
			if (!exactNumeric)
			{
				if (textTyped) continue;
				switch (cat)
				{
					// Only these categories extend the predicate. Floating point, other decimals,
					// text, JSON and binary columns are skipped.
					case TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64 or TypeCategory.Guid or TypeCategory.DateTime or TypeCategory.Date or TypeCategory.Time or TypeCategory.Boolean: break;
					default: continue;
				}
			}
			yield return column.ColumnName;
		}
	}

	/// <summary>True when the row holds the column, matched exactly or case-insensitively.</summary>
	private static bool HasColumn(IDictionary<string, object?> row, string column) =>
		row.ContainsKey(column) || row.Keys.Any(k => k.Equals(column, StringComparison.OrdinalIgnoreCase));

	/// <summary>Original value of a column, matched exactly or case-insensitively.</summary>
	private static object? Original(IDictionary<string, object?> original, string column)
	{
		if (original.TryGetValue(column, out var value)) return value;
		// A column missing under both spellings yields null, which the predicate turns into IS
		// NULL.
		return original.FirstOrDefault(kv => kv.Key.Equals(column, StringComparison.OrdinalIgnoreCase)).Value;
	}

	private static string PreviewLiteral(ISqlDialect d, object value) => value switch
	{
		bool b => d.TargetType == DatabaseType.SqlServer ? (b ? "1" : "0") : (b ? "TRUE" : "FALSE"),
		DateTime dt => "'" + dt.ToString(DateTimeFormat, Inv) + "'",
		sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
			=> Convert.ToString(value, Inv)!,
		_ => "'" + EditText(value).Replace("'", "''") + "'",
	};

	/// <summary>Invariant text of a value as shown for editing: empty for null,
	/// date/time with up to seven fraction digits, booleans as true/false.</summary>
	public static string EditText(object? value) => value switch
	{
		null or DBNull => "",
		DateTime dt => dt.ToString(DateTimeFormat, Inv),
		bool b => b ? "true" : "false",
		IFormattable f => f.ToString(null, Inv) ?? "",
		_ => value.ToString() ?? "",
	};

	/// <summary>Converts edit text to a value of <paramref name="category"/> through
	/// <see cref="ValueCoercion"/>. Text-like categories keep the text as it is; returns
	/// false and keeps the text when the conversion yields no typed value.</summary>
	public static bool TryConvert(string text, TypeCategory category, out object? value)
	{
		value = text;
		// These categories always succeed and keep the text unchanged.
		if (category is TypeCategory.Text or TypeCategory.UnboundedText or TypeCategory.Json or TypeCategory.Decimal or TypeCategory.Binary) return true;
		var v = ValueCoercion.ForDestination(text, category);
		// A result that is still a string, or is null or DBNull, counts as a failed conversion,
		// and value keeps the original text.
		if (v is null or string or DBNull) return false;
		value = v;
		return true;
	}
}
