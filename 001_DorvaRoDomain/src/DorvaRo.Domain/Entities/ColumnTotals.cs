using System.Globalization;

namespace DorvaRo.Domain.Entities;

/// <summary>Per-column totals support. Decides which aggregate totals a column type supports
/// and defines the value equality the totals reports compare with.</summary>
public static class ColumnTotals
{
    /// <summary>Total group of a column category.</summary>
    public enum Group { Numeric, Float, Temporal, Text, Other }

    /// <summary>
    /// Double gets its own group so its sum avoids the dialect's numericSum shape. Exact integer
    /// and decimal types use numericSum.
    /// </summary>
    public static Group GroupOf(TypeCategory c) => c switch
    {
        TypeCategory.Int16 or TypeCategory.Int32 or
        TypeCategory.Int64 or TypeCategory.Decimal => Group.Numeric,
        TypeCategory.Double => Group.Float,
        TypeCategory.DateTime or TypeCategory.Date => Group.Temporal,
        TypeCategory.Text or TypeCategory.UnboundedText => Group.Text,
        _ => Group.Other
    };

    /// <summary>The per-column aggregate expressions this column type supports, in output
    /// order. <paramref name="column"/> is the column expression the caller already quoted;
    /// <paramref name="numericSum"/> / <paramref name="textLength"/> supply the dialect's
    /// numeric sum and text length shapes.</summary>
    public static string[] Exprs(TypeCategory c, string column,
        Func<string, string> numericSum, Func<string, string> textLength) => GroupOf(c) switch
    {
        Group.Numeric => [$"COUNT({column})", numericSum(column),
            $"MIN({column})", $"MAX({column})"],
        Group.Float => [$"COUNT({column})", $"SUM({column})",
            $"MIN({column})", $"MAX({column})"],
        Group.Temporal => [$"COUNT({column})", $"MIN({column})", $"MAX({column})"],
        Group.Text => [$"COUNT({column})", $"SUM({textLength(column)})"],
        _ => [$"COUNT({column})"]
    };

    /// <summary>Number of total expressions produced for a column category.</summary>
    public static int Width(TypeCategory c)
        => Exprs(c, "x", s => s, s => s).Length;

    private static bool IsNumeric(object v) => v is byte or sbyte or short or ushort
        or int or uint or long or ulong or float or double or decimal;

    /// <summary>Value equality for the totals reports. Numeric pairs compare exactly as
    /// decimals when neither is floating point, otherwise by magnitude with a small
    /// tolerance; temporal pairs (including parseable strings) within 4 milliseconds;
    /// everything else by invariant string form.</summary>
    public static bool Same(object? a, object? b)
    {
        // A null matches only another null.
        if (a is null || b is null) return a is null && b is null;
        if (IsNumeric(a) && IsNumeric(b))
        {
            // These doubles are used only when the exact decimal compare is skipped or overflows.
            double na = Convert.ToDouble(a, CultureInfo.InvariantCulture),
                   nb = Convert.ToDouble(b, CultureInfo.InvariantCulture);
            // Exact comparison when neither side is floating point.
            if (a is not (double or float) && b is not (double or float))
            {
                try { return Convert.ToDecimal(a, CultureInfo.InvariantCulture) ==
                            Convert.ToDecimal(b, CultureInfo.InvariantCulture); }
                catch (OverflowException) { /* beyond decimal range → magnitude compare below */ }
            }
            // The tolerance is absolute 1e-6 plus relative 1e-9. Near 1,000,000 it allows about
            // 0.001, and near zero about 0.000001.
            return Math.Abs(na - nb) <= 1e-6 + 1e-9 * Math.Max(Math.Abs(na), Math.Abs(nb));
        }
        var ta = TemporalOf(a);
        var tb = TemporalOf(b);
        // Both sides must read as temporal, so a parseable string can match a DateTime.
        if (ta is not null && tb is not null)
            return Math.Abs((ta.Value - tb.Value).TotalMilliseconds) <= 4;
        // Every other pair is compared ordinally by invariant text, so the number 5 equals the
        // string "5".
        return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture),
            Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// A DateTimeOffset keeps its clock time and drops the offset, so equal instants in different
    /// offsets do not match. A DateOnly becomes midnight.
    /// </summary>
    private static DateTime? TemporalOf(object value) => value switch
    {
        DateTime dt => dt,
        DateTimeOffset dto => dto.DateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var p) => p,
        _ => null
    };
}
