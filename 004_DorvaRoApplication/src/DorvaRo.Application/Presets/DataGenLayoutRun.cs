using System.Text.Json;
using System.Text.Json.Serialization;
using DorvaRo.Application.Services.DataGen;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Presets;

/// <summary>Runs a saved generation layout — the piece the CLI 'generateData' shares with the
/// GUI generator, so a layout dumped by one can be run by the other.</summary>
public static class DataGenLayoutRun
{
    /// <summary>
    /// Property names are camelCase and enums are written as names, so layout files only round-trip
    /// with these options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public static DataGenLayout Load(string path) =>
        JsonSerializer.Deserialize<DataGenLayout>(File.ReadAllText(path), Json)
        ?? throw new InvalidOperationException("Nem beolvasható layout-fájl.");

    public static DataGenRequest Request(DataGenLayout layout) =>
        new(layout.Columns, layout.RowCount, layout.Seed);

    /// <summary>A file's table name — the saved target table for SQL inserts, else the source's,
    /// else the target's.</summary>
    public static string FileTableName(DataGenLayout layout) =>
        !layout.ToTable
            && layout.FileKind == DataGenFileKind.SqlInsert                             // SQL inserts
            && !string.IsNullOrWhiteSpace(layout.TargetTable)
                ? layout.TargetTable.Trim()
                : !string.IsNullOrWhiteSpace(layout.SourceTable)
                    ? layout.SourceTable.Trim()
                    : !string.IsNullOrWhiteSpace(layout.TargetTable)
                        ? layout.TargetTable.Trim()
                        : "GeneratedData";

    /// <summary>Generates the layout to whatever it was aimed at.</summary>
    public static Task<long> WriteAsync(IDataGeneratorService dataGen, DataGenLayout layout,
        DataGenRequest request, ConnectionProfile target, string filePath,
        ConnectionProfile fkSource, IProgress<int> progress, CancellationToken ct)
    {
        // A table target takes precedence: filePath and the file kind are ignored then, and only
        // target must be set.
        if (layout.ToTable)
            return dataGen.WriteToTableAsync(target ?? throw new ArgumentNullException(nameof(target)),
                layout.TargetTable.Trim(), request, progress, ct);

        // A null FileKind becomes the enum's default value. The table name comes from
        // FileTableName: a SqlInsert layout with TargetTable " Orders " writes "Orders", other
        // kinds prefer SourceTable, and all blank gives "GeneratedData".
        return dataGen.WriteToFileAsync(filePath ?? throw new ArgumentNullException(nameof(filePath)),
            layout.FileKind.GetValueOrDefault(), FileTableName(layout), request, fkSource, progress, ct);
    }
}
