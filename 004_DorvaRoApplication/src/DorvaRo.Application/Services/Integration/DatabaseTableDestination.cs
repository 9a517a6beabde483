using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using Resources;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Destino que entrega los datos en una tabla de la base de datos de un perfil de conexión.
/// Reutiliza la carga masiva de <see cref="IDatabaseProvider"/> tal cual, sin una segunda ruta
/// de escritura.
/// </summary>
/// <remarks>
/// Dos modos de entrega:
///   · No-upsert — una inserción por lotes (<see cref="IDatabaseProvider.BulkInsertAsync"/>).
///   · Upsert    — inserción o actualización según la clave (<see cref="IDatabaseProvider.BulkUpsertAsync"/>).
/// Conjuntos de datos heterogéneos: se escribe el conjunto unido de columnas del lote.
/// </remarks>
public sealed class DatabaseTableDestination : IIntegrationDestination, System.IAsyncDisposable
{
    // Modos de entrada del destino guardado.
    public const string Insert = "insert";
    public const string Upsert = "upsert";

    public static readonly DestinationField[] Fields =
    [
        new(LocalizedStrings.Hq(), LocalizedStrings.Hy(), DestinationFieldKind.Connection, LocalizedStrings.h(),
            null, LocalizedStrings.HZ(), false, LocalizedStrings.h()),
        new(LocalizedStrings.Fo(), LocalizedStrings.hk(), DestinationFieldKind.Text, LocalizedStrings.h(),
            null, LocalizedStrings.hL(), false, LocalizedStrings.h()),
        new(LocalizedStrings.hE(), LocalizedStrings.hl(), DestinationFieldKind.Choice, LocalizedStrings.he(),
            [LocalizedStrings.he(), LocalizedStrings.hF()], LocalizedStrings.hM(), false, LocalizedStrings.h()),
        new(LocalizedStrings.hf(), LocalizedStrings.hm(), DestinationFieldKind.Text, LocalizedStrings.h(),
            null, LocalizedStrings.hN(), false, LocalizedStrings.h())
    ];

    private readonly ConnectionProfile _profile;
    private readonly IDatabaseProvider _provider;
    private readonly string _table;
    private readonly bool _upsert;
    private readonly string _key;

    // Descubrimiento perezoso, una vez por instancia: el nombre y el tipo de cada columna
    // no cambian mientras dura el servicio.
    private Dictionary<string, ColumnSchema>? _columns;

    public DatabaseTableDestination(IntegrationDestination config, ConnectionProfile profile,
        IDatabaseProvider provider)
    {
        _profile = profile;
        _provider = provider;
        _table = config.Get(LocalizedStrings.Fo(), LocalizedStrings.h());
        // Any mode other than the upsert value, compared ignoring case, means plain insert here.
        // Unknown modes are reported only by Validate.
        _upsert = config.Get(LocalizedStrings.hE(), LocalizedStrings.he()).Equals(LocalizedStrings.hF(), System.StringComparison.OrdinalIgnoreCase);
        _key = config.Get(LocalizedStrings.hf(), LocalizedStrings.h());
    }

    public int PreferredBatchSize => 500;

    public string Describe() => Localizer.T(LocalizedStrings.hG(), _profile.Name, _profile.Type.DisplayName(), _table,
        _upsert ? Localizer.T(LocalizedStrings.hg(), _key) : LocalizedStrings.he());

    /// <summary>
    /// Comprueba la configuración sin tocar la base de datos: el perfil (que exista y no sea
    /// de solo lectura), un nombre de tabla sintácticamente válido y el modo de entrada; en
    /// upsert, que la clave esté indicada.
    /// </summary>
    public static IReadOnlyList<string> Validate(IntegrationDestination config, ConnectionProfile? profile)
    {
        var problems = new List<string>();
        // The profile checks are chained, so at most one profile problem is reported. The table
        // and mode checks always run, so every problem comes back in one list. An empty list means
        // the configuration passed.
        if (config.Get(LocalizedStrings.Hq(), LocalizedStrings.h()).Length == 0)
        {
            problems.Add(Localizer.T(LocalizedStrings.hH()));
        }
        else if (profile is null)
        {
            problems.Add(Localizer.T(LocalizedStrings.hh(), config.Get(LocalizedStrings.Hq(), LocalizedStrings.h())));
        }
        else if (profile.Access == ProfileAccess.ReadOnly)
        {
            problems.Add(Localizer.T(LocalizedStrings.hI(), profile.Name));
        }

        var table = config.Get(LocalizedStrings.Fo(), LocalizedStrings.h());
        if (table.Length == 0)
        {
            problems.Add(Localizer.T(LocalizedStrings.hi()));
        }
        else if (!IsValidTableName(table))
        {
            problems.Add(Localizer.T(LocalizedStrings.hJ(), table));
        }

        var entryMode = config.Get(LocalizedStrings.hE(), LocalizedStrings.he());
        if (!entryMode.Equals(LocalizedStrings.he(), System.StringComparison.OrdinalIgnoreCase)
            && !entryMode.Equals(LocalizedStrings.hF(), System.StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(Localizer.T(LocalizedStrings.hj(), LocalizedStrings.he(), LocalizedStrings.hF()));
        }
        else if (entryMode.Equals(LocalizedStrings.hF(), System.StringComparison.OrdinalIgnoreCase)
                 && config.Get(LocalizedStrings.hf(), LocalizedStrings.h()).Length == 0)
        {
            problems.Add(Localizer.T(LocalizedStrings.hK()));
        }

        return problems;
    }

    /// <summary>
    /// Nombre de tabla <b>seguro como identificador</b>: cada parte separada por punto tiene al
    /// menos un carácter y solo letras, dígitos, guion bajo, espacio, <c>#</c>, <c>$</c> y los
    /// delimitadores de identificador de los motores.
    /// </summary>
    private static bool IsValidTableName(string value)
        => value.Split('.').All(static part => part.Length > 0 && part.All(static c =>
               char.IsLetterOrDigit(c) || c is '_' or '"' or '[' or ']' or '`' or ' ' or '#' or '$'))
           && !value.Contains(LocalizedStrings.Hv(), System.StringComparison.Ordinal);

    /// <summary>
    /// Comprueba que la tabla de destino existe y, en upsert, que tiene la columna de clave.
    /// </summary>
    public async Task TestAsync(CancellationToken ct)
    {
        // This also fills the column cache that SendAsync reuses.
        await DescribeColumnsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Consulta y valida una vez el esquema de la tabla de destino.</summary>
    private async Task<Dictionary<string, ColumnSchema>> DescribeColumnsAsync(CancellationToken ct)
    {
        if (_columns is not null)
        {
            return _columns;
        }

        if (!await _provider.TableExistsAsync(_profile, _table, ct).ConfigureAwait(false))
        {
            throw new System.InvalidOperationException(Localizer.T(LocalizedStrings.ahR(), _table));
        }

        var schema = await _provider.GetColumnsAsync(_profile, DataOrigin.Table(_table), ct).ConfigureAwait(false);

        // Nombres de columna sin distinguir mayúsculas: un miembro "email" encuentra su
        // columna "Email"; de los nombres repetidos gana el primero.
        var columns = schema.GroupBy(c => c.ColumnName, System.StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, static g => g.First(), System.StringComparer.OrdinalIgnoreCase);

        if (_upsert && !columns.ContainsKey(_key))
        {
            throw new System.InvalidOperationException(Localizer.T(LocalizedStrings.ahr(), _key, _table));
        }

        // The cache is set only after the table exists and, in upsert, the key column is found. A
        // failed check leaves _columns null, so the next call queries again.
        return _columns = columns;
    }

    /// <summary>
    /// Carga el lote completo de una vez; si la carga falla, reintenta fila a fila para
    /// clasificar cada una: un fallo que no deja saber si la fila entró (desconexión, timeout,
    /// error de red) vuelve como <c>Unknown</c>; un rechazo explícito (restricción, tipo,
    /// columna), como <c>Rejected</c>. Si la tabla no se puede describir, nada se envía.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryResult>> SendAsync(IReadOnlyList<DeliveryEnvelope> batch,
        CancellationToken ct)
    {
        Dictionary<string, ColumnSchema> columns;
        try
        {
            columns = await DescribeColumnsAsync(ct).ConfigureAwait(false);
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (System.Exception ex)
        {
            // A table that is missing or cannot be described, including a missing key column,
            // marks the whole batch NotSent rather than Rejected, because no row was attempted.
            return batch.Select(_ => DeliveryResult.NotSent(
                Localizer.T(LocalizedStrings.ahq(), JsonDictionaries.TruncateText(ex.Message)))).ToArray();
        }

        var results = new DeliveryResult?[batch.Count];
        var rows = new IDictionary<string, object>?[batch.Count];

        for (var i = 0; i < batch.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var row = JsonDictionaries.ParseToDictionary(batch[i].Payload);

            // Los miembros que la tabla no declara se eliminan, para no fallar con su nombre.
            foreach (var name in row.Keys.Where(name => !columns.ContainsKey(name)).ToList())
            {
                row.Remove(name);
            }

            if (row.Count > 0)
            {
                rows[i] = row;
            }
            else
            {
                // A row with nothing left is rejected on its own and does not stop the rest of the
                // batch.
                results[i] = DeliveryResult.Rejected(Localizer.T("dest.table.no_match", _table));
            }
        }

        // Only rows that kept at least one column go into the bulk write. indices maps each
        // written row back to its slot in results, so per-row outcomes land on the right envelope.
        var indices = Enumerable.Range(0, batch.Count).Where(i => rows[i] != null).ToList();
        // The column list is the case-insensitive union over all kept rows. The same list is
        // passed for every row, including rows that lack some of those names.
        var names = indices.SelectMany(i => rows[i]!.Keys)
                           .Distinct(System.StringComparer.OrdinalIgnoreCase)
                           .ToList();

        var note = _upsert ? LocalizedStrings.ahT() : LocalizedStrings.aHZ();
        if (indices.Count > 0)
        {
            try
            {
                await WriteAllAsync(names, indices.Select(i => rows[i]!).ToList(), ct).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // parada limpia: el despachador cede el lote al siguiente tick
            }
            catch (System.Exception)
            {
                // After a failed batch write, each kept row is retried alone with the same column
                // list, so one bad row does not decide the others. A batch of 500 can turn into
                // 500 single writes. Rows already rejected for having no matching column are not
                // retried.
                foreach (var i in indices)
                {
                    results[i] = await SendRowAsync(names, rows[i]!, ct).ConfigureAwait(false);
                }
            }
        }

        // Slots still empty here belong to rows written by the successful batch write. Results
        // already set, whether rejections or per-row outcomes, are kept.
        for (var i = 0; i < batch.Count; i++)
        {
            results[i] ??= DeliveryResult.Confirmed(note);
        }

        return results.Select(r => r!).ToArray();
    }

    /// <summary>Envía una sola fila y clasifica el resultado.</summary>
    private async Task<DeliveryResult> SendRowAsync(List<string> names, IDictionary<string, object> row,
        CancellationToken ct)
    {
        try
        {
            await WriteAllAsync(names, new List<IDictionary<string, object>>(1) { row }, ct).ConfigureAwait(false);
            return DeliveryResult.Confirmed(_upsert ? LocalizedStrings.ahT() : LocalizedStrings.aHZ());
        }
        catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (System.Exception ex) when (IsUnknownOutcome(ex))
        {
            return DeliveryResult.Unknown(Localizer.T(LocalizedStrings.aht(), JsonDictionaries.TruncateText(ex.Message)));
        }
        catch (System.Exception ex) when (ex is System.Data.Common.DbException
                                              or System.InvalidOperationException
                                              or System.FormatException
                                              or System.InvalidCastException
                                              or System.OverflowException)
        {
            return DeliveryResult.Rejected(JsonDictionaries.TruncateText(ex.Message));
        }
    }

    /// <summary>
    /// Carga las filas con la carga masiva del proveedor: inserción simple, o upsert sobre la
    /// columna de clave tal como la nombra la tabla.
    /// </summary>
    private Task<long> WriteAllAsync(List<string> names,
        List<IDictionary<string, object>> rows, CancellationToken ct)
    {
        return
            _upsert
                ? _provider.BulkUpsertAsync(_profile, _table, _columns![_key].ColumnName, names, rows,
                    true, false, null, false, ct)
                : _provider.BulkInsertAsync(_profile, _table, names, rows,
                    false, false, null, ct);
    }

    /// <summary>
    /// Fallo de red o de sesión: no se sabe si la escritura llegó a la tabla.
    /// </summary>
    private static bool IsUnknownOutcome(System.Exception ex)
        => ex is System.TimeoutException or System.IO.IOException or System.OperationCanceledException
           || ex.InnerException is System.TimeoutException or System.IO.IOException
           || ex.Message.Contains(LocalizedStrings.bx(), System.StringComparison.OrdinalIgnoreCase)
           || ex.Message.Contains(LocalizedStrings.bY(), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Nothing is owned here; the profile and the provider are not disposed by this class.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
