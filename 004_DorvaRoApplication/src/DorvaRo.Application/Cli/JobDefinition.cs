using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Cli;

/// <summary>A job file (<c>*.job.json</c>): what to run (<c>tipo</c>), from where (<c>origem</c>) to where
/// (<c>destino</c>), or which saved preset/layout/integration file to run, and how to report it.</summary>
public sealed class JobDefinition
{
    /// <summary>Between a differing row's key and its columns in the compare report lines.</summary>
    public const string CmpDiffSeparator = ": ";

    /// <summary>Between the differing columns of one row in the compare report lines.</summary>
    public const string CmpDiffJoiner = ", ";

    /// <summary>The sync modes a job's <c>mode</c> takes, as written in the file.</summary>
    public static readonly string[] SyncModeNames = Enum.GetNames(typeof(SyncMode));

    /// <summary>How job files are read and written.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JobTypeConverter() },
    };

    [JsonPropertyName("nome")] public string Nome { get; set; } = "";
    [JsonPropertyName("tipo")] public JobType Tipo { get; set; }
    /// <summary>Sync mode of a <c>sync</c> job (one of <see cref="SyncModeNames"/>); Upsert when blank.</summary>
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("origem")] public JobEndpoint Origem { get; set; } = new();
    [JsonPropertyName("destino")] public JobEndpoint? Destino { get; set; }

    // Export
    [JsonPropertyName("format")] public string Format { get; set; } = "CSV";
    [JsonPropertyName("directory")] public string? Directory { get; set; }
    [JsonPropertyName("file")] public string? File { get; set; }
    [JsonPropertyName("colunas")] public List<string>? Colunas { get; set; }
    [JsonPropertyName("neutralizarFormulas")] public bool NeutralizarFormulas { get; set; }
    [JsonPropertyName("delimitador")] public string? Delimitador { get; set; }
    [JsonPropertyName("codificacao")] public string? Codificacao { get; set; }
    [JsonPropertyName("jsonCompacto")] public bool JsonCompacto { get; set; }
    [JsonPropertyName("terminadorSql")] public string? TerminadorSql { get; set; }

    // Transfer
    [JsonPropertyName("pageSize")] public int PageSize { get; set; } = 10000;
    [JsonPropertyName("writers")] public int Writers { get; set; } = 1;
    [JsonPropertyName("useTempStaging")] public bool UseTempStaging { get; set; }
    [JsonPropertyName("advanceIdentity")] public bool AdvanceIdentity { get; set; } = true;
    [JsonPropertyName("postback")] public PostbackOptions? Postback { get; set; }
    [JsonPropertyName("ofuscar")] public bool Ofuscar { get; set; }
    [JsonPropertyName("ofuscarCampos")] public Dictionary<string, string>? OfuscarCampos { get; set; }
    /// <summary>The secret of the hash rules, protected by the encryption service.</summary>
    [JsonPropertyName("ofuscarSegredoProtegido")] public string? OfuscarSegredoProtegido { get; set; }

    // Compare
    /// <summary>A compare that finds differences fails the run.</summary>
    [JsonPropertyName("falharSeDiferente")] public bool FalharSeDiferente { get; set; }

    // Files run by the job: integration send, replicator, sync/compare presets, data generation layout, clone table.
    [JsonPropertyName("integration")] public string? Integration { get; set; }
    /// <summary>The integration destination's endpoint used for this run (<c>original</c>: the file's own).</summary>
    [JsonPropertyName("endpoint")] public string? Endpoint { get; set; }
    /// <summary>At most this many records per send; 0 = all.</summary>
    [JsonPropertyName("maxRecords")] public int MaxRecords { get; set; }
    [JsonPropertyName("replicator")] public string? Replicator { get; set; }
    [JsonPropertyName("sync")] public string? Sync { get; set; }
    [JsonPropertyName("compare")] public string? Compare { get; set; }
    [JsonPropertyName("datagen")] public string? Datagen { get; set; }
    [JsonPropertyName("cloneTable")] public string? CloneTable { get; set; }

    // Notifications (sent by the program after the run).
    [JsonPropertyName("alertEmail")] public bool AlertEmail { get; set; }
    [JsonPropertyName("email")] public List<string> Email { get; set; } = [];
    [JsonPropertyName("alertWebhook")] public bool AlertWebhook { get; set; }
    [JsonPropertyName("webhookOk")] public string? WebhookOk { get; set; }
    [JsonPropertyName("webhookFail")] public string? WebhookFail { get; set; }

    /// <summary>The file the job was read from; relative paths in the job are resolved against its folder.</summary>
    [JsonIgnore] public string? SourceFilePath { get; set; }

    /// <summary>The export's output file: <see cref="Directory"/> + <see cref="File"/>.</summary>
    [JsonIgnore] public string OutputPath => Resolve(Path.Combine(Directory ?? "", File ?? ""));

    /// <summary>The sync mode the job runs with: an insert copies every row, a clone only the missing
    /// ones, a sync takes its <see cref="Mode"/> (Upsert when blank).</summary>
    public SyncMode EffectiveSyncMode() => Tipo switch
    {
        JobType.Insert => SyncMode.InsertOnly,
        JobType.Clone => SyncMode.InsertNew,
        _ => TryParseMode(Mode, out var m) ? m : SyncMode.Upsert,
    };

    private static bool TryParseMode(string? mode, out SyncMode m)
    {
        m = SyncMode.Upsert;
        var v = (mode ?? "").Replace("-", "").Replace("_", "").Replace(" ", "");
        return v.Length > 0 && Enum.TryParse(v, true, out m) && Enum.IsDefined(typeof(SyncMode), m);
    }

    public string ResolveIntegrationPath() => ResolveFile(Integration, "integration");
    public string ResolveReplicatorPath() => ResolveFile(Replicator, "replicator");
    public string ResolveSyncPath() => ResolveFile(Sync, "sync");
    public string ResolveComparePath() => ResolveFile(Compare, "compare");
    public string ResolveDatagenPath() => ResolveFile(Datagen, "datagen");
    public string ResolveCloneTablePath() => ResolveFile(CloneTable, "cloneTable");

    private string ResolveFile(string? value, string field)
        => string.IsNullOrWhiteSpace(value) ? throw Missing(field) : Resolve(value!.Trim());

    private string Resolve(string path)
    {
        if (Path.IsPathRooted(path) || string.IsNullOrEmpty(SourceFilePath))
            return Path.GetFullPath(path.Length == 0 ? "." : path);
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SourceFilePath))!, path));
    }

    /// <summary>This export job for one table of a pattern: the table and its key as the source, and the
    /// file named after the table (<c>{table}</c> in <see cref="File"/>, else the table's name with the
    /// file's extension).</summary>
    public JobDefinition ForTable(string table, string key)
    {
        var copy = (JobDefinition)MemberwiseClone();
        copy.Origem = Origem.Copy();
        copy.Origem.Object = table;
        copy.Origem.Key = key;
        copy.Origem.Query = null;
        copy.Origem.Type = "TABLE";
        var safe = new string(table.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var ext = Path.GetExtension(File ?? "");
        copy.File = File is { } f && f.Contains("{table}")
            ? f.Replace("{table}", safe)
            : safe + (ext.Length > 0 ? ext : "." + Format.Trim().ToLowerInvariant());
        return copy;
    }

    /// <summary>Checks that the job has what its type needs; throws a <see cref="JobException"/> that
    /// names the first missing or wrong field.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Nome)) throw Missing("nome");
        if (!Enum.IsDefined(typeof(JobType), Tipo)) throw new JobException(Localizer.T("Job.Validate.UnknownType", Tipo));
        switch (Tipo)
        {
            case JobType.Send:
                ResolveIntegrationPath();
                break;
            case JobType.Replicate:
                ResolveReplicatorPath();
                break;
            case JobType.Generate:
                ResolveDatagenPath();
                break;
            case JobType.CloneTable:
                ResolveCloneTablePath();
                break;
            case JobType.Status when !string.IsNullOrWhiteSpace(Replicator) || !string.IsNullOrWhiteSpace(Compare):
                break;
            case JobType.Sync when !string.IsNullOrWhiteSpace(Sync):
                break;
            case JobType.Assess:
                RequireConnection(Origem, "origem");
                RequireConnection(Destino, "destino");
                if (string.IsNullOrWhiteSpace(File)) throw Missing("file");
                break;
            case JobType.Export:
                RequireSource();
                if (string.IsNullOrWhiteSpace(File)) throw Missing("file");
                if (string.IsNullOrWhiteSpace(Format)) throw Missing("format");
                break;
            default: // insert, clone, sync, status: a source and a target table
                RequireSource();
                RequireConnection(Destino, "destino");
                if (string.IsNullOrWhiteSpace(Origem.Key)) throw Missing("origem.key");
                if (Origem.IsQuery && string.IsNullOrWhiteSpace(Destino!.Object) && Tipo != JobType.Status)
                    throw Missing("destino.object");
                if (Tipo == JobType.Sync && !string.IsNullOrWhiteSpace(Mode) && !TryParseMode(Mode, out _))
                    throw new JobException(Localizer.T("Job.Validate.UnknownMode", Mode, string.Join(", ", SyncModeNames)));
                break;
        }
        if (PageSize < 1) throw new JobException(Localizer.T("Job.Validate.Positive", "pageSize"));
    }

    private void RequireSource()
    {
        RequireConnection(Origem, "origem");
        if (Origem.IsQuery ? string.IsNullOrWhiteSpace(Origem.Query) : string.IsNullOrWhiteSpace(Origem.Object))
            throw Missing(Origem.IsQuery ? "origem.query" : "origem.object");
    }

    private void RequireConnection(JobEndpoint? endpoint, string field)
    {
        if (endpoint is null) throw Missing(field);
        if (string.IsNullOrWhiteSpace(endpoint.Db)) throw Missing(field + ".db");
    }

    /// <summary>«"field": missing ...» — the field as the file spells it, then why it is needed.</summary>
    private JobException Missing(string field)
        => new($"\"{field}\": " + Localizer.T("Job.Validate.Missing", JobTypeConverter.Name(Tipo)));

    // ---------------------------------------------------------------- files

    /// <summary>Reads a job file without checking that it is complete (the editor opens drafts).</summary>
    public static JobDefinition LoadDraft(string path)
    {
        var job = JsonSerializer.Deserialize<JobDefinition>(System.IO.File.ReadAllText(path), Options)
                  ?? throw new InvalidOperationException(Localizer.T("Job.NotAJob", Path.GetFileName(path)));
        job.Origem ??= new JobEndpoint();
        job.Email ??= [];
        job.SourceFilePath = Path.GetFullPath(path);
        return job;
    }

    /// <summary>Reads a job file to run it: the file must be a job (have a <c>tipo</c>).</summary>
    public static JobDefinition Load(string path)
    {
        if (!LooksLikeJob(path))
        {
            var text = System.IO.File.ReadAllText(path); // a missing file throws here, an unreadable one below
            JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            throw new JobException("\"tipo\": " + Localizer.T("Job.NotAJob", Path.GetFileName(path)));
        }
        return LoadDraft(path);
    }

    /// <summary>True when the file is a JSON object with a <c>tipo</c>.</summary>
    public static bool LooksLikeJob(string path)
    {
        try
        {
            var node = JsonNode.Parse(System.IO.File.ReadAllText(path),
                documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            return node is JsonObject o && o.Any(p => p.Key.Equals("tipo", StringComparison.OrdinalIgnoreCase) && p.Value is JsonValue);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Writes the job (UTF-8 without BOM) and remembers the path.</summary>
    public void Save(string path)
    {
        var full = Path.GetFullPath(path);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, ToJson(), new UTF8Encoding(false));
        SourceFilePath = full;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>A job file of the given type to fill in: the fields that type reads, with placeholders.</summary>
    public static string Template(JobType type)
    {
        var name = JobTypeConverter.Name(type);
        var job = new JobDefinition { Nome = name + "-job", Tipo = type, Email = null! };
        JobEndpoint Source(string obj) => new() { Db = "SOURCE_CONNECTION", Object = obj, Key = "id" };
        switch (type)
        {
            case JobType.Export:
                job.Origem = Source("table");
                job.Directory = "exports";
                job.File = "table.csv";
                break;
            case JobType.Send: job.Origem = null!; job.Integration = "integration.json"; break;
            case JobType.Replicate: job.Origem = null!; job.Replicator = "replicator.json"; break;
            case JobType.Generate: job.Origem = null!; job.Datagen = "layout.json"; break;
            case JobType.CloneTable: job.Origem = null!; job.CloneTable = "clonetable.json"; break;
            case JobType.Assess:
                job.Origem = new JobEndpoint { Db = "SOURCE_CONNECTION", Object = "*" };
                job.Destino = new JobEndpoint { Db = "TARGET_CONNECTION" };
                job.File = "assessment.html";
                break;
            default:
                job.Origem = Source("table");
                job.Destino = new JobEndpoint { Db = "TARGET_CONNECTION", Object = "table" };
                if (type == JobType.Sync) job.Mode = nameof(SyncMode.Upsert);
                break;
        }
        var node = JsonSerializer.SerializeToNode(job, Options)!.AsObject();
        foreach (var key in new[] { "format", "pageSize", "writers", "useTempStaging", "advanceIdentity", "ofuscar",
                     "neutralizarFormulas", "jsonCompacto", "falharSeDiferente", "maxRecords", "alertEmail", "alertWebhook" })
            if (!(type == JobType.Export && key == "format")) node.Remove(key);
        foreach (var side in new[] { node["origem"], node["destino"] }.OfType<JsonObject>())
            foreach (var key in new[] { "environment", "type", "watermarkLookbackMinutes" })
                side.Remove(key);
        return node.ToJsonString(Options);
    }
}

/// <summary>Writes a <see cref="JobType"/> as its lower-case name and reads it in any case, also under the
/// names the program's panels write (<c>compare</c>, <c>datagen</c>, <c>integrate</c>, ...).</summary>
public sealed class JobTypeConverter : JsonConverter<JobType>
{
    private static readonly Dictionary<string, JobType> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["compare"] = JobType.Status,
        ["integrate"] = JobType.Send,
        ["integration"] = JobType.Send,
        ["replicator"] = JobType.Replicate,
        ["datagen"] = JobType.Generate,
        ["migrate"] = JobType.Assess,
        ["clone-table"] = JobType.CloneTable,
        ["clone_table"] = JobType.CloneTable,
    };

    public static string Name(JobType type) => type.ToString().ToLowerInvariant();

    public static bool TryParse(string? text, out JobType type)
    {
        var v = (text ?? "").Trim();
        if (Aliases.TryGetValue(v, out type)) return true;
        return v.Length > 0 && !char.IsDigit(v[0]) && Enum.TryParse(v, true, out type);
    }

    public override JobType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        return TryParse(text, out var type)
            ? type
            : throw new JsonException(Localizer.T("Job.Validate.UnknownType", text ?? reader.TokenType.ToString()));
    }

    public override void Write(Utf8JsonWriter writer, JobType value, JsonSerializerOptions options)
        => writer.WriteStringValue(Name(value));
}

/// <summary>A job that cannot run as written: its message is shown to the user as is.</summary>
public sealed class JobException(string message) : Exception(message);
