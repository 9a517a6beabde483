using System.Globalization;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Delivers an event to a stored procedure or function of a database connection, binding
/// the routine's parameters from the event body.
/// </summary>
public sealed partial class DatabaseProcedureDestination : IIntegrationDestination, IAsyncDisposable
{
    private readonly IntegrationDestination _config;
    private readonly ConnectionProfile _profile;
    private readonly IDatabaseProvider _provider;
    private readonly string _routine;
    private IRoutineCall? _call;
    private RoutineInfo? _resolved;
    private bool _foundInCatalog = true;

    public DatabaseProcedureDestination(IntegrationDestination config, ConnectionProfile profile,
        IDatabaseProvider provider)
    {
        _config = config;
        _profile = profile;
        _provider = provider;
        _routine = config.Get(FieldName, "");
    }

    public static readonly DestinationField[] Fields =
    [
        new(ConnectionProfileHostId.FieldName, "integration.dest.host",
            DestinationFieldKind.Connection, "", Hint: "integration.dest.hostHint"),
        new(FieldName, "integration.dest.routine",
            DestinationFieldKind.Text, "", Hint: "integration.dest.procedureHint"),
        new(FieldKindName, "integration.dest.routineKind",
            DestinationFieldKind.Choice, FieldKindAuto, [FieldKindAuto, FieldKindProcedure, "function"],
            "integration.dest.routineKindHint"),
    ];

    public int PreferredBatchSize => 1;

    public string Describe() => Localizer.T("integration.dest.procedureDescribe",
        _profile.Name, DatabaseTypeInfo.DisplayName(_profile.Type), _routine, Parameters(_config).Count);

    private static List<IntegrationNameValue> Parameters(IntegrationDestination g)
        => g.Headers.Where(static h => h.Name.Trim().Length > 0 || h.Value.Trim().Length > 0).ToList();

    public static IReadOnlyList<string> Validate(IntegrationDestination config, ConnectionProfile? profile)
    {
        var issues = new List<string>();
        if (config.Get(ConnectionProfileHostId.FieldName, string.Empty).Length == 0)
            issues.Add(Localizer.T("integration.dest.err.noHost"));
        else if (profile is null)
            issues.Add(Localizer.T("integration.dest.err.profileMissing",
                config.Get(ConnectionProfileHostId.FieldName, string.Empty)));
        else
        {
            if (profile.Type == DatabaseType.Sqlite)
                issues.Add(Localizer.T("integration.dest.err.csvNotSupported"));
            if (profile.Access == ProfileAccess.ReadOnly)
                issues.Add(Localizer.T("integration.dest.err.profileReadOnly", profile.Name));
        }

        var name = config.Get(FieldName, string.Empty);
        if (name.Length == 0)
            issues.Add(Localizer.T("integration.dest.err.noProcedure"));
        else if (!IsValidRoutineName(name))
            issues.Add(Localizer.T("integration.dest.err.procedureInvalid", name));

        var parameters = Parameters(config);
        if (parameters.Count == 0)
            issues.Add(Localizer.T("integration.dest.err.noParameters"));
        foreach (var p in parameters.Where(static p => p.Name.Trim().Length == 0))
            issues.Add(Localizer.T("integration.dest.err.parameterNeedsName", p.Value));

        foreach (var g in parameters.Where(static p => p.Name.Trim().Length > 0)
                     .GroupBy(static p => CleanName(p.Name), StringComparer.OrdinalIgnoreCase)
                     .Where(static g => g.Count() > 1))
            issues.Add(Localizer.T("integration.dest.err.parameterDuplicated", g.Key));

        return issues;
    }

    /// <summary>Routine names may be schema-qualified (<c>schema.name</c>); each part must be a
    /// plain identifier.</summary>
    private static bool IsValidRoutineName(string name) => name.Split('.').All(static part =>
        part.Length > 0 && part.All(static c => char.IsLetterOrDigit(c) || c is ' ' or '"' or '`' or '#' or '$' or '%' or '[' or ']' or '_'))
        && !name.Contains("--", StringComparison.Ordinal);

    public static string CleanName(string name) => name.Trim().TrimStart('@', ':');

    public async Task TestAsync(CancellationToken ct)
    {
        await OpenAsync(ct).ConfigureAwait(false);
        if (!_foundInCatalog)
            throw new InvalidOperationException(Localizer.T("integration.procedureNotFound", _routine));
    }

    /// <summary>
    /// The routine's kind and parameter types come from the database catalog, so a call is
    /// built correctly without the user restating them. The parameters the user declared in
    /// the UI are used where the catalog has nothing to say.
    /// </summary>
    private async Task<IRoutineCall> OpenAsync(CancellationToken ct)
    {
        if (_call is { IsConnected: true })
            return _call;
        if (_call is not null)
        {
            await _call.DisposeAsync().ConfigureAwait(false);
            _call = null;
        }

        if (_resolved is null)
        {
            var declared = Parameters(_config).Select(static p => new RoutineParameter(p.Name.Trim(), "", false))
                .ToList();
            var kindSetting = _config.Get(FieldKindName, FieldKindAuto).ToLowerInvariant();
            var kind = kindSetting == "function" ? RoutineKind.Function : RoutineKind.Procedure;

            List<RoutineInfo>? routines = null;
            try { routines = await _provider.GetRoutinesAsync(_profile, ct).ConfigureAwait(false); }
            catch (NotSupportedException) { }

            if (routines is not null)
            {
                var catalogued = FindRoutine(routines, _routine, declared);
                _foundInCatalog = catalogued is not null;
                if (catalogued is not null)
                {
                    if (kindSetting == FieldKindAuto)
                        kind = catalogued.Kind;
                    declared = MergeParameters(declared, catalogued);
                }
            }

            _resolved = new RoutineInfo(_routine, kind, declared);
        }

        _call = await _provider.OpenRoutineCallAsync(_profile, _resolved, ct).ConfigureAwait(false);
        return _call;
    }

    /// <summary>Finds the routine the user named: first by its full name, then, for an
    /// unqualified name, by the last part of a qualified catalog name. Among several matches
    /// the one whose parameters match the declared ones wins, then one with as many
    /// parameters, then the first.</summary>
    private static RoutineInfo? FindRoutine(List<RoutineInfo> routines, string name,
        List<RoutineParameter> mapped)
    {
        var wanted = NormalizeIdentifier(name);
        var tail = routines.Where(r => NormalizeIdentifier(r.Name).Equals(wanted, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (tail.Count == 0 && !wanted.Contains('.'))
            tail = routines.Where(r => NormalizeIdentifier(r.Name).Split('.')[^1]
                .Equals(wanted, StringComparison.OrdinalIgnoreCase)).ToList();

        return tail.FirstOrDefault(r => ParametersMatch(r, mapped))
               ?? tail.FirstOrDefault(r => r.Parameters.Count == mapped.Count)
               ?? tail.FirstOrDefault();
    }

    /// <summary>True when the declared parameters line up with the routine's real ones:
    /// same count, and every declared name is one the routine defines. Overloads share a
    /// name, so a name match alone is not enough.</summary>
    private static bool ParametersMatch(RoutineInfo declared, List<RoutineParameter> mapped)
        => declared.Parameters.Count == mapped.Count
           && mapped.All(m => declared.Parameters.Any(d =>
               CleanName(d.Name).Equals(CleanName(m.Name), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The parameter list to call the routine with. When every declared name is one of the
    /// routine's parameters, the routine's own parameters are used, with their names and
    /// actual types. Otherwise the declared list is kept and takes the routine's types by
    /// position.
    /// </summary>
    private static List<RoutineParameter> MergeParameters(List<RoutineParameter> declared, RoutineInfo routine)
    {
        RoutineParameter? Match(RoutineParameter m) => routine.Parameters.FirstOrDefault(d =>
            d.Name.Length > 0
            && CleanName(d.Name).Equals(CleanName(m.Name), StringComparison.OrdinalIgnoreCase));

        if (declared.All(m => Match(m) is not null))
            return routine.Parameters.Where(d => declared.Any(m => Match(m) == d)).ToList();
        var resolved = declared.Select((p, i) => i < routine.Parameters.Count
            ? p with { DataType = routine.Parameters[i].DataType }
            : p).ToList();
        return resolved;
    }

    public async Task<IReadOnlyList<DeliveryResult>> SendAsync(IReadOnlyList<DeliveryEnvelope> batch,
        CancellationToken ct)
    {
        var results = new DeliveryResult[batch.Count];
        for (var index = 0; index < batch.Count; index++)
            results[index] = await SendItemAsync(batch[index], ct).ConfigureAwait(false);
        return results;
    }

    private async Task<DeliveryResult> SendItemAsync(DeliveryEnvelope item, CancellationToken ct)
    {
        IRoutineCall call;
        try { call = await OpenAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (NotSupportedException ex) { return DeliveryResult.NotSent(ex.Message); }
        catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException
            or TimeoutException or SocketException or IOException)
        { return DeliveryResult.NotSent(Localizer.T("integration.procedureConnectFailed", Safe(ex.Message))); }

        object?[] args;
        try { args = ResolveValues(_config, _resolved!, item); }
        catch (FormatException ex) { return DeliveryResult.NotSent(ex.Message); }

        // A routine may do work before it errors, so a failure from here on is no longer
        // a pre-send failure.
        try
        {
            await call.ExecuteAsync(args, ct).ConfigureAwait(false);
            return DeliveryResult.Confirmed("integration.procedureRan");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException
            or TimeoutException or IOException or OperationCanceledException)
        {
            var lost = ex is TimeoutException or OperationCanceledException
                       || ex.InnerException is TimeoutException
                       || ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                       || ex.Message.Contains("canceling statement", StringComparison.OrdinalIgnoreCase);
            if (lost)
                return DeliveryResult.Unknown(Localizer.T("integration.sendUnknown", Safe(ex.Message)));
            return call.IsConnected
                ? DeliveryResult.Rejected(Safe(ex.Message))
                : DeliveryResult.Unknown(Localizer.T("integration.connectionLostAfterSend", Safe(ex.Message)));
        }
    }

    /// <summary>Resolves each parameter's argument from the event body and converts it to
    /// the routine's declared type.</summary>
    public static object?[] ResolveValues(IntegrationDestination config, RoutineInfo routine,
        DeliveryEnvelope item)
    {
        JsonObject? body = null;
        try { body = JsonNode.Parse(item.Payload) as JsonObject; }
        catch (JsonException) { }
        if (body is null)
            throw new FormatException(Localizer.T("integration.bodyNotJson"));

        var declared = Parameters(config);
        var values = new object?[routine.Parameters.Count];
        for (var i = 0; i < values.Length; i++)
        {
            var p = routine.Parameters[i];
            var clean = CleanName(p.Name);
            var setting = (declared.FirstOrDefault(m => CleanName(m.Name)
                               .Equals(clean, StringComparison.OrdinalIgnoreCase))
                           ?? (i < declared.Count ? declared[i] : null))?.Value.Trim() ?? "";

            object? raw;
            if (setting.Length == 0)
            {
                // No template: the body field of the parameter's name, or, when the body has
                // no such field, of the name without its leading underscores.
                FindBodyValue(body, clean, out var found);
                var candidate = found ? clean : clean.TrimStart('_');
                raw = FindBodyValue(body, candidate, out found);
                if (!found)
                    throw new FormatException(Localizer.T("integration.paramNotInBody", p.Name, clean));
            }
            else
            {
                // A template whose only content is one placeholder keeps the value's type:
                // {limit} from a JSON number is the number itself, not its text.
                var whole = WholePlaceholder(setting);
                if (whole is not null)
                {
                    raw = FindBodyValue(body, whole, out var wholeFound);
                    if (!wholeFound)
                        throw new FormatException(Localizer.T("integration.paramNotInBody2", p.Name, whole));
                }
                else
                {
                    // Any other text is a template.
                    try
                    {
                        raw = IntegrationTemplate.Resolve(setting, item.ModelValues);
                    }
                    catch (FormatException ex)
                    {
                        throw new FormatException(Localizer.T("integration.paramBadTemplate", p.Name, ex.Message));
                    }
                }
            }

            if (raw is null)
                values[i] = null;
            else
            {
                var category = ValueCoercion.CoercionCategory(p.DataType);
                values[i] = category is null
                    ? raw
                    : NullIfDbNull(ValueCoercion.ForDestination(raw, category.Value));
            }
        }
        return values;
    }

    private static object? NullIfDbNull(object? value) => value is DBNull ? null : value;

    /// <summary>The parameter name a <c>{name}</c> placeholder wraps, or null when the text
    /// is not exactly one.</summary>
    private static string? WholePlaceholder(string text)
    {
        if (text.Length < 3 || text[0] != '{' || text[^1] != '}' || text.StartsWith("{__", StringComparison.Ordinal))
            return null;
        // The text between the braces may hold no other brace.
        var inner = text[1..^1];
        return inner.Contains('{') || inner.Contains('}') ? null : inner.Trim();
    }

    /// <summary>Resolves a body field name to its JSON value. The name is tried first as a
    /// single property of the body, then as a dotted path walked segment by segment.</summary>
    private static object? FindBodyValue(JsonObject body, string name, out bool found)
    {
        found = false;
        JsonNode? at = body;
        if (body.TryGetPropertyValue(name, out var whole))
        {
            found = true;
            at = whole;
        }
        else
        {
            foreach (var segment in name.Split('.'))
            {
                if (at is not JsonObject obj || !obj.TryGetPropertyValue(segment, out at))
                    return null;
            }
            found = true;
        }
        return at switch
        {
            null => null,
            JsonValue json => json.GetValueKind() switch
            {
                JsonValueKind.String => json.GetValue<string>(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => number(json),
                _ => null,
            },
            _ => at.ToJsonString(),
        };

        // Numbers keep their JSON type: a whole one is the routine's integer, not its text.
        static object number(JsonValue json)
        {
            var text = json.ToJsonString();
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? (d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue
                    ? (object)(long)d
                    : d)
                : (object)double.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Bounds the text a driver exception carries into a result the history and UI
    /// render: a provider can echo arbitrarily large detail.</summary>
    private static string Safe(string message)
        => message.Length <= 400 ? message : message[..400] + " …";

    internal static string NormalizeIdentifier(string name) =>
        name.Replace("[", "").Replace("]", "").Replace("\"", "").Replace("`", "").Trim();

    public async ValueTask DisposeAsync()
    {
        if (_call is not null)
            await _call.DisposeAsync().ConfigureAwait(false);
        _call = null;
    }
}
