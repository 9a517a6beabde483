/*
 * Generates C# source for one table row: a positional record declaration followed by a variable
 * that constructs that record from the row's values. When a schema is given, each column's type
 * comes from the matching schema column; otherwise MapCSharpType derives it from the runtime type
 * of the row value. FormatLiteral turns each value into a C# literal. Names pass through
 * IdentifierNames.Sanitize, and both the types and the argument names are padded so they line up.
 */
using System.Text;
using ApiCompatibility;
using DataExport;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.Export;

/// <summary>
/// Costruisce il sorgente C# di un record e di un inizializzatore a partire da una riga tabellare.
/// I nomi delle proprietà vengono resi identificatori validi.
/// </summary>
public static partial class CSharpRecordClass
{
    /// <summary>
    /// Produce la dichiarazione del record (default: <c>Records</c>) e un'istanza
    /// inizializzata con i valori della riga. Se lo schema è fornito, i tipi derivano dalle colonne.
    /// </summary>
    public static string Build(
        string className,
        IReadOnlyList<string> columns,
        IReadOnlyDictionary<string, object?> row,
        IReadOnlyList<ColumnSchema>? schema = null)
    {
        // Inizializza colonne map
        var types = columns.Select(col =>
        {
            // A column missing from the row yields null, which is then handled like a database
            // null. The schema match ignores case.
            var value = row.GetValueOrDefault(col);
            var column = schema?.FirstOrDefault(c => c.ColumnName.Equals(col, StringComparison.OrdinalIgnoreCase));
            string type = column is null ? CSharpRecordClass.MapCSharpType(value) : ColumnTypeMapper.MapSqlType(column);
            // A null or DBNull value forces a nullable type: an int column holding DBNull becomes
            // int?, and with no schema the type becomes object?. A type that already ends in ? is
            // not given a second one.
            if (value is null or DBNull && !type.EndsWith('?')) type += "?";
            return (type, name: IdentifierNames.Sanitize(col));
        }).ToList();

        var typeWidth = types.Count == 0 ? 0 : types.Max(p => p.type.Length);
        var sb = new StringBuilder();
        // A blank or whitespace class name falls back to Records.
        sb.AppendLine($"public sealed record {(string.IsNullOrWhiteSpace(className) ? "Records" : IdentifierNames.Sanitize(className))}");
        sb.AppendLine("(");
        foreach (var p in types)
        {
            sb.AppendLine($"    {p.type.PadRight(typeWidth)} {p.name}{(p == types[^1] ? "" : ",")}");
        }
        sb.AppendLine(");").AppendLine();

        var className2 = string.IsNullOrWhiteSpace(className) ? "Records" : IdentifierNames.Sanitize(className);
        // The name width aligns the colons of the named arguments. The variable name is the class
        // name with its first character lower-cased, so Records becomes records.
        var tupleWidth = types.Count == 0 ? 0 : types.Max(p => p.name.Length);

        // A positional record has no parameterless constructor: its instance names the constructor's arguments.
        sb.AppendLine($"var {char.ToLowerInvariant(className2[0])}{className2.Substring(1)} = new {className2}(");
        // The types list was built from columns in the same order, so index i pairs each column
        // with its type and sanitized name.
        for (int i = 0; i < columns.Count; i++)
        {
            var p = types[i];
            sb.AppendLine($"    {p.name.PadRight(tupleWidth)}: {FormatLiteral(row.GetValueOrDefault(columns[i]), p.type.TrimEnd('?'))}{(i == columns.Count - 1 ? "" : ",")}");
        }
        return sb.AppendLine(");").ToString();
    }

    private static string FormatLiteral(object? v, string type)
    {
        // Numbers are formatted with the invariant culture, so the decimal separator is always a
        // dot, and each gets its C# suffix: decimal 1.5 becomes 1.5M and long 7 becomes 7L. Float
        // and double use the round-trip R format. A DateTime is rebuilt from its year through its
        // second only. Byte arrays become hex literals such as 0x0A, 0xFF. Any other type falls
        // back to TypeName.Parse on its invariant string, e.g. TimeSpan.Parse(...).
        string value = v switch
        {
            null or DBNull => "null",
            string s => ScriptWriter2.EscapeCSharpString(s),
            bool b => b ? "true" : "false",
            decimal d => d.ToString(System.Globalization.CultureInfo.InvariantCulture) + "M",
            float f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "f",
            double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "d",
            long l => l.ToString(System.Globalization.CultureInfo.InvariantCulture) + "L",
            byte or short or int => System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "0",
            DateTime dt => $"new DateTime({dt.Year}, {dt.Month}, {dt.Day}, {dt.Hour}, {dt.Minute}, {dt.Second})",
            Guid gu => $"new Guid(\"{gu}\")",
            byte[] bytes => $"new Byte[] {{ {string.Join(", ", bytes.Select(b => $"0x{b:X2}"))} }}",
            _ => $"{v!.GetType().Name}.Parse({ScriptWriter2.EscapeCSharpString(System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "null")})"
        };
        return value;
    }

    private static string MapCSharpType(object? v)
    {
        // Without a schema, a null value maps to object, short maps to int, and any type not
        // listed uses its runtime type name, e.g. DateTime or Guid.
        string typeValue = v switch
        {
            null or DBNull  => "object",
            string _        => "string",
            bool _          => "bool",
            byte _          => "byte",
            short _         => "int",
            int _           => "int",
            long _          => "long",
            decimal _       => "decimal",
            float _         => "float",
            double _        => "double",
            byte[] _        => "byte[]",
            _               => v.GetType().Name
        };
        return typeValue;
    }
}
