using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;

namespace DorvaRo.Application.Services;

/// <summary>
/// Mapa de ofuscación (columna → regla) para los exports: `original` deja el
/// valor tal cual, `mask` aplica «una máscara acorde al tipo» (ver <see cref="ObfuscationMask.Apply(object?)"/>).
///
/// El tratamiento por columna se serializa como `Obfuscation` en `SyncJob.Options`. Las columnas
/// <see cref="Locked"/> nunca reciben regla del mapa.
/// </summary>
public sealed class ObfuscationField
{
    /// <summary>Valor del rule de columna que respeta el original.</summary>
    public const string KeepOriginalValue = "original";

    /// <summary>Marcador reservado para «volver al defaults del motor de mask». No produce regla en
    /// el job map; <see cref="ToRule"/> devuelve `null` si <see cref="Treatment"/> = <c>ByType</c>.</summary>
    public const string ByTypeValue = "mask";

    /// <summary>Columna fijada: no se ofusca ni toma tratamiento del job map.</summary>
    public bool Locked { get; set; }
    public string Column { get; set; } = "";
    public string DataType { get; set; } = "";
    /// <summary>El tratamiento elegido. <c>ByType</c> = volver al defaults del mask. Es la propiedad que
    /// edita el grid y de la que sale el rule.</summary>
    public ObfuscationTreatment Treatment { get; set; } = ObfuscationTreatment.ByType;
    /// <summary>El parámetro del tratamiento elegido — significado según tratamiento: <c>KeepFirst</c> →
    /// nº chars visibles; <c>Fixed</c> → texto a emitir;
    /// <c>Template</c> → texto con <c>@original</c>; <c>Hash</c> → sal (puede ir vacía);
    /// el resto no usan parámetro.</summary>
    public string Parameter { get; set; } = "";

    /// <summary>«Ofuscada» = columna no fijada cuyo tratamiento no es <c>KeepOriginal</c>
    /// (<c>ByType</c> cuenta: el mask decide por tipo).</summary>
    public bool IsObfuscated => !Locked && Treatment != ObfuscationTreatment.KeepOriginal;

    /// <summary>La regla del mask que mapea este tratamiento, codificada como acción+parámetro
    /// (ver <see cref="ToRule"/>). `null` para <c>ByType</c> y <c>KeepOriginal</c>.</summary>
    public string? Rule => ToRule(Treatment, Parameter);

    /// <summary>Si el tratamiento acepta parámetro de usuario (caja de texto activa en la UI).</summary>
    public static bool UsesParameter(ObfuscationTreatment treatment) => treatment is
        ObfuscationTreatment.KeepFirst or ObfuscationTreatment.Fixed or ObfuscationTreatment.Template or ObfuscationTreatment.Hash;

    /// <summary>Ejemplo de valor esperado según el tratamiento.</summary>
    public static string ParameterExample(ObfuscationTreatment treatment) => treatment switch
    {
        ObfuscationTreatment.KeepFirst => ObfuscationRule.KeepFirstDefaultParameter,
        ObfuscationTreatment.Fixed => "INVALIDATED",
        ObfuscationTreatment.Template => "cliente_@original",
        _ => ""
    };

    /// <summary>Mapea un tratamiento + parámetro al rule del mask (<c>acción:param</c>). `null` para <c>ByType</c>
    /// y <c>KeepOriginal</c>.</summary>
    public static string? ToRule(ObfuscationTreatment treatment, string? parameter) => treatment switch
    {
        ObfuscationTreatment.KeepFirst => ObfuscationRule.FirstChars + (string.IsNullOrWhiteSpace(parameter)
                                                  ? ObfuscationRule.KeepFirstDefaultParameter
                                                  : parameter.Trim()),
        ObfuscationTreatment.Fixed => ObfuscationRule.FixedParameterPrefix + parameter,
        ObfuscationTreatment.Template => ObfuscationRule.TemplateParameterPrefix + parameter,
        ObfuscationTreatment.Hash => ObfuscationRule.HashRule + (parameter ?? "").Trim(),
        ObfuscationTreatment.Digits => ObfuscationRule.DigitsRule,
        ObfuscationTreatment.Email => ObfuscationRule.EmailRule,
        ObfuscationTreatment.Null => ObfuscationRule.NullRule,
        _ => null
    };

    /// <summary>Inversa de <see cref="ToRule"/>: reconstruye el tratamiento + parámetro desde el código
    /// persistido en el job map (con o sin parámetro). `false` si la cadena no es un código reconocido
    /// (la fila conserva el <c>ByType</c>) o si un código sin parámetro trae uno.</summary>
    public static bool TryParse(string? value, out ObfuscationTreatment treatment, out string parameter)
    {
        var normalized = (value ?? "").Trim();
        parameter = "";
        treatment = ObfuscationTreatment.ByType;
        if (normalized.Length == 0 || normalized.Equals(ObfuscationRule.MaskRule, StringComparison.OrdinalIgnoreCase))
        { treatment = ObfuscationTreatment.ByType; return true; }
        if (normalized.Equals(ObfuscationRule.KeepOriginalRule, StringComparison.OrdinalIgnoreCase))
        { treatment = ObfuscationTreatment.KeepOriginal; return true; }
        var colon = normalized.IndexOf(':');
        if (colon < 0) return false;
        var param = normalized[(colon + 1)..];
        switch (normalized[..colon].ToLowerInvariant())
        {
            case ObfuscationRule.FirstCharsKey: treatment = ObfuscationTreatment.KeepFirst; parameter = param.Trim(); return true;
            case ObfuscationRule.FixedKey: treatment = ObfuscationTreatment.Fixed; parameter = param; return true;
            case ObfuscationRule.TemplateKey: treatment = ObfuscationTreatment.Template; parameter = param; return true;
            case ObfuscationRule.HashKey: treatment = ObfuscationTreatment.Hash; parameter = param.Trim(); return true;
            case ObfuscationRule.DigitsKey: treatment = ObfuscationTreatment.Digits; return param.Length == 0;
            case ObfuscationRule.EmailKey: treatment = ObfuscationTreatment.Email; return param.Length == 0;
            case ObfuscationRule.NullKey: treatment = ObfuscationTreatment.Null; return param.Length == 0;
            default: return false;
        }
    }

    /// <summary>Serializa el mapa de ofuscación al formato de <c>SyncJob.Options["Obfuscation"]</c>. Sólo las
    /// columnas no fijadas con tratamiento distinto de <c>ByType</c>; si no queda ninguna devuelve `null`.
    /// Con nombres de columna repetidos gana la última entrada.</summary>
    public static Dictionary<string, string>? ToJobMap(IEnumerable<ObfuscationField> fields)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in fields.Where(f => !f.Locked && f.Treatment != ObfuscationTreatment.ByType))
            map[f.Column] = f.Treatment == ObfuscationTreatment.KeepOriginal ? ObfuscationRule.KeepOriginalRule : f.Rule!;
        return map.Count == 0 ? null : map;
    }

    /// <summary>Restaura los tratamientos persistidos en <c>SyncJob.Options["Obfuscation"]</c> sobre una
    /// vista refrescada. Las columnas <c>Locked</c> se saltan siempre y los códigos no reconocidos se ignoran.</summary>
    public static void ApplyJobMap(IEnumerable<ObfuscationField> fields, IReadOnlyDictionary<string, string>? map)
    {
        if (map is null) return;
        var lookup = map.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var f in fields)
        {
            if (f.Locked || !lookup.TryGetValue(f.Column, out var rule)) continue;
            if (TryParse(rule, out var treatment, out var parameter)) (f.Treatment, f.Parameter) = (treatment, parameter);
        }
    }

    /// <summary>Normaliza el mapa persistido contra las columnas ofuscables: devuelve las columnas a tratar,
    /// el mapa de reglas efectivo y las claves del mapa que ya no corresponden a ninguna columna ofuscable.</summary>
    public static (IReadOnlyList<string> NoObfuscar, IReadOnlyDictionary<string, string> Engine, IReadOnlyList<string> Stale) Resolve(
        IReadOnlyList<string> obfuscable, IReadOnlyDictionary<string, string>? map)
    {
        var fields = obfuscable.Select(c => new ObfuscationField { Column = c }).ToList();
        ApplyJobMap(fields, map);
        var (noObfuscar, ruleMap) = ToOperation(fields);
        // Sólo se detectan claves de columnas que ya no se exportan.
        var known = new HashSet<string>(obfuscable, StringComparer.OrdinalIgnoreCase);
        var stale = (map?.Keys ?? []).Where(k => !known.Contains(k)).ToList();
        return (noObfuscar, ruleMap, stale);
    }

    /// <summary>Colapsa las filas de ofuscación en las dos estructuras que consumen los puertos del
    /// export: columnas ofuscadas y el mapa de reglas de las que tienen regla.</summary>
    public static (IReadOnlyList<string> NoObfuscar, IReadOnlyDictionary<string, string> Rules) ToOperation(IEnumerable<ObfuscationField> fields)
    {
        var noObfuscar = new List<string>();
        var rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in fields.Where(f => f.IsObfuscated))
        {
            noObfuscar.Add(f.Column);
            if (f.Rule is { } rule) rules[f.Column] = rule;
        }
        return (noObfuscar, rules);
    }
}

/// <summary>Enmascaramiento mínimo compartido — «una máscara acorde al tipo»: strings conservan los 2
/// primeros caracteres + asteriscos, numéricos se irradian a 0, fechas al 1900-01-01, booleanos a
/// false; `NULL` se conserva.</summary>
public static class ObfuscationMask
{
    /// <summary>Enmascara un dato por su tipo .NET: texto de más de 3 caracteres conserva los dos primeros
    /// seguidos de hasta 4 `*` (si no, todo `*`), numéricos se irradian a 0, fechas al 1900-01-01,
    /// booleano false, GUID a vacío, byte[] a vacío, char a `*`; `NULL` se mantiene `NULL`.</summary>
    public static object? Apply(object? value) => value switch
    {
        null or DBNull => value,
        string s => s.Length > 3
            ? string.Concat(s.Substring(0, 2), new string('*', Math.Min(4, s.Length - 2)))
            : new string('*', s.Length),
        bool => false,
        byte => (byte)0, sbyte => (sbyte)0,
        short => (short)0, ushort => (ushort)0,
        int => 0, uint => 0u, long => 0L, ulong => 0UL,
        float => 0f, double => 0d, decimal => 0m,
        DateTime => new DateTime(1900, 1, 1),
        DateTimeOffset => new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero),
        TimeSpan => TimeSpan.Zero,
        Guid => Guid.Empty,
        char => '*',
        byte[] => Array.Empty<byte>(),
        _ => value
    };

    /// <summary>Enmascaramiento con rule por COLUMNA.
    /// Acciones:
    /// <list type="bullet">
    /// <item><description>vacío o no reconocida — «una máscara acorde al tipo» (<see cref="Apply(object?)"/>).</description></item>
    /// <item><description>fijo — emite el texto indicado, con <c>@original</c> sustituido por el valor clave de la fila.</description></item>
    /// <item><description>plantilla — emite el texto con <c>@original</c> sustituido por el valor clave de la fila.</description></item>
    /// <item><description>primeros caracteres <c>N[,c]</c> — conserva los N primeros caracteres y tapa el resto con
    /// <c>c</c> (por defecto `*`).</description></item>
    /// <item><description>dígitos — tapa cada dígito con `*`.</description></item>
    /// <item><description>email — conserva los dos primeros caracteres del local-part y el dominio.</description></item>
    /// <item><description>hash — HMAC-SHA256 con la sal (SHA-256 si está vacía), hex minúscula de 16 chars; sólo texto,
    /// el resto cae al tratamiento del tipo.</description></item>
    /// <item><description>null — devuelve `null`.</description></item>
    /// </list>
    /// Valores nulos se preservan en cualquier regla.</summary>
    public static object? Apply(object? value, string? rule, object? keyValue)
    {
        if (value is null or DBNull) return value;
        var r = rule?.Trim();
        if (string.IsNullOrEmpty(r)) return Apply(value);                       // null/vacío → tratamiento del tipo
        if (TryStripPrefix(r, ObfuscationRule.FixedParameterPrefix, out var fixedText))
            return ConvertToOriginalType(value, ApplyTemplate(fixedText, keyValue));
        if (TryStripPrefix(r, ObfuscationRule.TemplateParameterPrefix, out var template))
            return ConvertToOriginalType(value, ApplyTemplate(template, keyValue));
        if (TryStripPrefix(r, ObfuscationRule.FirstChars, out var fp))
        {
            var firstCharsParams = fp.Split(',', 2);
            var visible = int.TryParse(firstCharsParams[0].Trim(), out var parsed) ? Math.Max(0, parsed) : 0;
            var maskChar = firstCharsParams.Length > 1 && firstCharsParams[1].Trim() is { Length: > 0 } maskRaw
                ? maskRaw[0] : '*';
            var original = value.ToString() ?? "";
            var keep = Math.Min(visible, original.Length);
            return original[..keep] + new string(maskChar, original.Length - keep);
        }
        if (r.Equals(ObfuscationRule.DigitsRule, StringComparison.OrdinalIgnoreCase)) return ConvertToOriginalType(value, MaskDigits(value.ToString() ?? ""));
        if (r.Equals(ObfuscationRule.EmailRule, StringComparison.OrdinalIgnoreCase)) return ConvertToOriginalType(value, MaskEmail(value.ToString() ?? ""));
        if (TryStripPrefix(r, ObfuscationRule.HashRule, out var salt))
        {
            if (value is not string s) return Apply(value);
            return HashValue(s, salt);
        }
        if (r.Equals(ObfuscationRule.NullRule, StringComparison.OrdinalIgnoreCase)) return null;
        return Apply(value);                                          // inválido → tratamiento del tipo
    }

    /// <summary>Aplica la máscara por tipo a las columnas indicadas de la fila.</summary>
    public static void ApplyToRow(IDictionary<string, object?> row, ISet<string> columns)
    {
        if (columns.Count == 0) return;
        foreach (var column in row.Keys.ToList())
            if (columns.Contains(column)) row[column] = Apply(row[column]);
    }

    /// <summary>Aplica las reglas por columna a la fila; sin reglas cae a la máscara por tipo. El valor de
    /// <paramref name="keyColumn"/> (buscado también sin distinguir mayúsculas) alimenta <c>@original</c>.</summary>
    public static void ApplyToRow(IDictionary<string, object?> row, ISet<string> columns, IReadOnlyDictionary<string, string>? rules, string? keyColumn)
    {
        if (rules is null || rules.Count == 0) { ApplyToRow(row, columns); return; }
        if (columns.Count == 0) return;
        object? keyValue = null;
        if (!string.IsNullOrEmpty(keyColumn) && !row.TryGetValue(keyColumn, out keyValue))
            keyValue = row.FirstOrDefault(kv => kv.Key.Equals(keyColumn, StringComparison.OrdinalIgnoreCase)).Value;
        foreach (var column in row.Keys.ToList())
            if (columns.Contains(column)) row[column] = Apply(row[column], rules.GetValueOrDefault(column), keyValue);
    }

    /// <summary>Hash determinista del texto: HMAC-SHA256 con la sal o SHA-256 si la sal está vacía,
    /// primeros 8 bytes en hex minúscula.</summary>
    private static string HashValue(string text, string salt)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var digest = salt.Length == 0
            ? SHA256.HashData(bytes)
            : new HMACSHA256(Encoding.UTF8.GetBytes(salt)).ComputeHash(bytes);
        return Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
    }

    /// <summary>Case-insensitive con <c>StartsWith</c>.</summary>
    private static bool TryStripPrefix(string rule, string prefix, out string param)
    {
        if (rule.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        { param = rule[prefix.Length..]; return true; }
        param = "";
        return false;
    }

    /// <summary>Sustituye <c>@original</c> por el valor clave de la fila (vacío si no lo hay).</summary>
    private static string ApplyTemplate(string template, object? keyValue)
    {
        var originalValue = keyValue is null ? "" : keyValue.ToString();
        if (originalValue is null) originalValue = "";
        return System.Text.RegularExpressions.Regex.Replace(template, System.Text.RegularExpressions.Regex.Escape(ObfuscationRule.OriginalPlaceholder), _ => originalValue, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>Tapa cada dígito con `*` y deja el resto de caracteres.</summary>
    private static string MaskDigits(string text)
        => string.Create(text.Length, text, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
                span[i] = char.IsDigit(source[i]) ? '*' : source[i];
        });

    /// <summary>Conserva los dos primeros caracteres del local-part y el dominio.
    /// Sin arroba se tapa como texto plano.</summary>
    private static string MaskEmail(string address)
    {
        var at = address.IndexOf('@');
        if (at <= 0)
            return address.Length <= 3
                ? ObfuscationRule.MaskedTextMask
                : address[..2] + ObfuscationRule.MaskedTextSuffix;

        var local = address[..at];
        var domain = address[at..];
        var keep = local.Length <= 2 ? "" : local[..2];
        return keep + new string('*', Math.Max(1, local.Length - keep.Length)) + domain;
    }

    /// <summary>Lleva el texto emitido al tipo de la columna: string→texto; el resto
    /// Convert.ChangeType con cultura invariante, y si falla se queda el texto.</summary>
    private static object? ConvertToOriginalType(object value, string text)
    {
        if (value is string) return text;
        try
        {
            return Convert.ChangeType(text, value.GetType(), CultureInfo.InvariantCulture);
        }
        catch
        {
            return text;
        }
    }
}

/// <summary>Resolución de las columnas que un export puede ofuscar; el mapa de reglas por columna lo
/// consume <see cref="ObfuscationMask.Apply(object?, string?, object?)"/>.</summary>
public static class ObfuscationScope
{
    /// <summary>Resuelve las columnas que el cliente puede obfuscar de un origen: todas MENOS la columna
    /// clave indicada, las PK y, cuando el origen no es una query, las FK de la tabla.</summary>
    public static async Task<IReadOnlyList<string>> ResolveAsync(
        IDatabaseProvider provider, ConnectionProfile source, DataOrigin origin, string? keyColumn,
        CancellationToken ct = default)
    {
        var columns = await provider.GetColumnsAsync(source, origin, ct).ConfigureAwait(false);
        var exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (keyColumn is not null) exclude.Add(keyColumn);
        foreach (var pkColumn in columns.Where(c => c.IsPrimaryKey)) exclude.Add(pkColumn.ColumnName);
        // Una columna FK que no se excluye se obfusca igual y con ella se rompe la relación exportada.
        if (origin.IsQuery is false)
            exclude.UnionWith(await provider.GetForeignKeyColumnsAsync(source, origin.Text, ct).ConfigureAwait(false));
        return columns
            .Select(c => c.ColumnName)
            .Where(c => !exclude.Contains(c))
            .ToList();
    }
}
