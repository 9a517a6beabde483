using System.Linq;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Domain;

/// <summary>
/// Shared conventions for the "Demo" SQLite profiles.
/// </summary>
public static class DemoFiles
{
    public const string Source = "demo_source.db";
    public const string Target = "demo_target.db";

    public const string SourceName = "Demo Source (SQLite)";
    public const string TargetName = "Demo Target (SQLite)";

    /// <summary>
    /// The environment the demo profiles are filed under (one of the default environments).
    /// </summary>
    public const string PrimaryEnvironmentName = "Test";

    /// <summary>
    /// The only tables the demo databases contain.
    /// </summary>
    public static readonly IReadOnlyList<string> Tables = new[]
    {
        "Customers",
        "Products",
        "Orders",
        "OrderItems",
    };

    public static string Dir
    {
        get => Path.Combine(AppDataDir.Root, "Demo");
    }

    /// <summary>
    /// True only when the profile is precisely the demo SQLite file it names: the right type and
    /// name, nothing else in the file's locator, and that exact well-known file under the data-dir
    /// Demo folder. A same-named custom profile pointing elsewhere fails the path check.
    /// </summary>
    public static bool Is(ConnectionProfile? profile, string file)
    {
        // Only the two known file names map to a profile name; any other file argument is never a
        // demo.
        var expected = file == Source ? SourceName : file == Target ? TargetName : null;
        if (expected == null || profile is null)
            return false;

        // The demo profile is a bare SQLite file, so a raw locator, extra parameters, a password
        // or a blank database name each rule it out.
        if (profile.Type != DatabaseType.Sqlite || profile.Name != expected
            || profile.UsesRaw || !string.IsNullOrWhiteSpace(profile.ExtraParams)
            || !string.IsNullOrEmpty(profile.Password) || string.IsNullOrWhiteSpace(profile.DatabaseName))
        {
            return false;
        }

        try
        {
            // Both sides are resolved to full paths, so a relative or dotted path to the same file
            // still matches; case is ignored.
            return string.Equals(Path.GetFullPath(profile.DatabaseName),
                Path.GetFullPath(Path.Combine(Dir, file)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved counts as not the demo.
            return false;
        }
    }

    public static bool IsDemo(ConnectionProfile? profile)
        => Is(profile, Source) || Is(profile, Target);

    /// <summary>
    /// True when the source is the demo source and the target is the demo target.
    /// </summary>
    public static bool IsDemoPair(ConnectionProfile? source, ConnectionProfile? target)
        => Is(source, Source) && Is(target, Target);

    /// <summary>True for one of the demo's tables (trimmed, case-sensitive).</summary>
    public static bool IsDemoTable(string? table)
        => table != null && Tables.Contains(table.Trim(), StringComparer.Ordinal);

    /// <summary>
    /// Whether every table in the profile's database is one of the demo's. Checks the schema rather
    /// than the file name, because the profile is editable: a profile still named Demo can point at a
    /// real production database.
    /// </summary>
    public static async Task<bool> OnlyDemoTablesAsync(IDatabaseProvider provider, ConnectionProfile profile, CancellationToken ct)
    {
        try
        {
            // An empty database has no tables to reject, so it passes.
            return (await provider.GetTablesAsync(profile, ct)).All(t => IsDemoTable(t.TableName));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;   // unreadable is treated as not-the-demo: the gate stays in force
        }
    }

    /// <summary>
    /// Whether a demo sync may be allowed through the production gate: a table sync between the demo
    /// pair, on demo tables, where both databases contain nothing but demo tables.
    /// </summary>
    public static async Task<bool> SyncExemptAsync(SyncOperation op, ConnectionProfile? source, ConnectionProfile? target,
        IDatabaseProvider? sourceProvider, IDatabaseProvider? targetProvider, CancellationToken ct)
    {
        // The cheap profile checks run first; the databases are only read once the demo pair is
        // confirmed.
        if (op.SourceFile != null || op.SourceKind != SourceKind.Table || !IsDemoPair(source, target))
            return false;

        // The target schema is read only if the source schema passed.
        return IsDemoTable(op.SourceTableName) && IsDemoTable(op.DestTableNameOrDefault)
            && await OnlyDemoTablesAsync(sourceProvider!, source!, ct)
            && await OnlyDemoTablesAsync(targetProvider!, target!, ct);
    }

    /// <summary>
    /// Whether a demo export may be allowed through the production gate: a table export of a demo
    /// table from a demo profile whose database contains nothing but demo tables.
    /// </summary>
    public static async Task<bool> ExportExemptAsync(ExportOperation op, ConnectionProfile? source,
        IDatabaseProvider? provider, CancellationToken ct)
    {
        // Checked without reading the database, so a non-demo export never touches the provider.
        if (source is null || op.SourceKind != SourceKind.Table || !IsDemo(source))
            return false;
        return IsDemoTable(op.SourceTableName) && await OnlyDemoTablesAsync(provider!, source, ct);
    }
}
