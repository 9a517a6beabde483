using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// The mapping transform <b>vocabulary</b>, compiled from a small text mini-language.
///
/// <para><b>Why text, not lambdas.</b> A mapping is configuration the operator authors as data (a
/// per-column expression string); the compiler parses it into typed <see cref="Step"/> delegates
/// once and validates it up front, so a malformed expression fails the mapping before a single row
/// moves. Keeping the vocabulary to documented operations — rather than embedding a script engine —
/// keeps transforms predictable, auditable, and impossible for a mapping to turn into arbitrary
/// code execution.</para>
///
/// <para><b>The mini-language.</b> A transform expression is a <c>|</c>-separated pipeline applied
/// left to right to the source value. Each step is a name with optional <c>(args)</c>.
/// Arguments are comma-separated; a quoted arg keeps literal commas/parens.
/// Unknown names are rejected at compile time — never silently passed through.
/// </para>
/// </summary>
public static class IntegrationTransforms
{
    /// <summary>
    /// One transform step: a pure <c>(value, context) → value</c> function over a single cell.
    /// The mapping transform pipeline is just steps applied in order; each returns the (possibly
    /// changed) value to pass on.
    /// </summary>
    public delegate object? Step(object? value, TransformContext context);

    /// <summary>
    /// The <b>catalog</b> of transforms the mapping builder offers, derived from the compiler's own
    /// <see cref="Syntaxes"/> — so the picker can never advertise an operation the engine won't run.
    /// Each entry pairs the exact <see cref="Syntax"/> to emit with its localized help text.
    /// </summary>
    public static (string Syntax, string Help)[] Catalog =>
        [.. Syntaxes.Select(s => (
            s,
            Localizer.T(GlobalEn._4302F9CD516317DEE46E7E7039800CA3 + s.Split('(')[0])))];

    /// <summary>
    /// Compiles a full transform expression (pipeline) into ordered <see cref="Step"/> delegates.
    /// Throws <see cref="IntegrationConfigException"/> on a malformed expression or unknown step, so
    /// the mapping is rejected up front rather than failing mid-transfer.
    /// </summary>
    /// <param name="expression">The <c>|</c>-pipeline text; null/empty yields an empty (identity) list.</param>
    public static IReadOnlyList<Step> Compile(string? expression)
    {
        var steps = new List<Step>();
        foreach (var (name, args) in Parse(expression ?? string.Empty))
        {
            steps.Add(Build(name, args));
        }
        return steps;
    }

    /// <summary>
    /// Expressions that <b>de-identify</b> — replace a source value with a stand-in so the value
    /// reaching the destination was never real. Kept as data beside the vocabulary, so adding a
    /// de-identifying operation is a one-line change here. Compare against the lower-cased step name.
    /// </summary>
    private static readonly HashSet<string> Deidentifying =
        new(StringComparer.Ordinal) { GlobalEn._31E107B33E8CE5D9B2D7C0A3DC6A9A73, GlobalEn.edbce3a6e7a35563a0aaff003a203881, GlobalEn._4F65F9DAFBFE9597DFD8623D12B25365, GlobalEn._9A72C3193DE7C18AFF6CDD899C2304CA, GlobalEn.a9b19d139903f49017b0251c3035353f };

    /// <summary>
    /// Whether an expression de-identifies, by <see cref="Deidentifying"/> membership.
    /// <b>Never throws</b> on a malformed expression: it answers <c>false</c>, and the compile step
    /// that already validates and aborts on the same expression reports the real (localized) problem.
    /// </summary>
    public static bool Deidentifies(string? expression)
    {
        try
        {
            return Parse(expression ?? string.Empty).Any(step => Deidentifying.Contains(step.Name));
        }
        catch (IntegrationConfigException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the pipeline text into <c>(lower-cased name, args)</c> pairs. Split on <c>|</c>; a
    /// step is <c>name</c> or <c>name(a,b)</c>; args are split on <c>,</c> unless inside quotes or
    /// nested parens.
    /// </summary>
    public static IReadOnlyList<(string Name, string[] Args)> Parse(string expression)
    {
        var steps = new List<(string, string[])>();
        foreach (var segment in SplitTopLevel(expression, '|'))
        {
            var seg = segment.Trim();
            if (seg.Length == 0)
            {
                continue;
            }

            var openParen = seg.IndexOf('(');
            if (openParen < 0)
            {
                steps.Add((seg.ToLowerInvariant(), []));
                continue;
            }

            if (!seg.EndsWith(')'))
            {
                throw new IntegrationConfigException(Localizer.T(GlobalEn._8350B4AB23C96DC5B49C32C95B7D741C, seg));
            }

            var name = seg[..openParen].Trim().ToLowerInvariant();
            var argsText = seg[(openParen + 1)..^1];
            var args = SplitTopLevel(argsText, ',').Select(UnquoteArg).ToArray();
            steps.Add((name, args));
        }

        return steps;
    }

    /// <summary>Splits on a top-level delimiter, ignoring quoted regions and nested parentheses.</summary>
    internal static List<string> SplitTopLevel(string text, char delimiter)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        var inQuotes = false;
        foreach (var ch in text)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (!inQuotes && ch == '(')
            {
                depth++;
            }
            else if (!inQuotes && ch == ')')
            {
                depth--;
            }

            if (ch == delimiter && !inQuotes && depth == 0)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        if (inQuotes)
        {
            throw new IntegrationConfigException(Localizer.T(GlobalEn._1B08F85C0CBF36C11E1E2C890C01054D, text));
        }

        parts.Add(current.ToString());
        return parts;
    }

    /// <summary>Strips a single surrounding pair of <c>"</c> from an argument, if present.</summary>
    private static string UnquoteArg(string arg)
    {
        var trimmed = arg.Trim();
        return trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"'
            ? trimmed[1..^1]
            : trimmed;
    }

    private static Step Build(string name, string[] args)
    {
        switch (name)
        {
            case GlobalEn._23CEDABA33C4DF3297EF5AFEC7CBCC50: // trim
                return static (value, _) => AsText(value)?.Trim() ?? value;
            case GlobalEn._BE05F57A2B9AB19CDD4AFD1EA83B72C9: // upper
                return static (value, _) => AsText(value)?.ToUpperInvariant() ?? value;
            case GlobalEn._47CB11F1D39B382A97673F547FD533C7: // lower
                return static (value, _) => AsText(value)?.ToLowerInvariant() ?? value;
            case GlobalEn._9D09E9CB37BC1E1464312861E88478DA: // replace
                var from = Arg(args, 0, name);
                var to = Arg(args, 1, name);
                return (value, _) => AsText(value)?.Replace(from, to) ?? value;
            case GlobalEn._AACB04D42F6034FF6B574FEF7343E21E: // substring(start[, length])
                var start = ParseInt(Arg(args, 0, name), name);
                var length = args.Length > 1 ? ParseInt(Arg(args, 1, name), name) : int.MaxValue;
                if (start < 0 || length < 0)
                {
                    throw new IntegrationConfigException(Localizer.T(GlobalEn._272F31BE7DDCE2608FFF33F0D2C0AFA3));
                }
                return (value, _) =>
                {
                    var s = AsText(value);
                    if (s == null)
                    {
                        return value;
                    }
                    return start < s.Length ? s.Substring(start, Math.Min(length, s.Length - start)) : string.Empty;
                };
            case GlobalEn._EFADC669F662F4BE84653EBC12F73B06: // prefix
                var prefix = Arg(args, 0, name);
                return (value, _) =>
                {
                    var s = AsText(value);
                    return s == null ? value : prefix + s;
                };
            case GlobalEn._DDDD01FE5DEBF7F835F057DAEC5CEAF4: // suffix
                var suffix = Arg(args, 0, name);
                return (value, _) =>
                {
                    var s = AsText(value);
                    return s == null ? value : s + suffix;
                };
            case GlobalEn._81EB3A3C9DF7CC1E7D2C4EF28E8E13B2: // default — fills empty / null source
                var fallback = Arg(args, 0, name);
                return (value, _) => AsText(value) is { Length: > 0 } ? value : fallback;
            case GlobalEn._4DB3E516FD1FDF3A53BA06211A4682CD: // null when equal
                var match = Arg(args, 0, name);
                return (value, _) => AsText(value) == match ? null : value;
            case GlobalEn.a9b19d139903f49017b0251c3035353f: // constant
                var constant = Arg(args, 0, name);
                return (_, _) => constant;
            case GlobalEn.f3a280fff6bf74a676ac6e4b94fd427d: // map
                var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string? mapRest = null;
                foreach (var pair in Arg(args, 0, name).Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var separator = pair.IndexOf('=');
                    if (separator < 0)
                    {
                        throw new IntegrationConfigException(Localizer.T(GlobalEn.f54294ae27fe30b6e9016418a8366c91, pair));
                    }

                    var key = pair[..separator].Trim();
                    if (key == GlobalEn.e9b775525a8d5589a881971484c42c76)
                    {
                        mapRest = pair[(separator + 1)..].Trim();
                    }
                    else
                    {
                        table[key] = pair[(separator + 1)..].Trim();
                    }
                }
                return (value, _) =>
                {
                    var key = AsText(value)?.Trim() ?? string.Empty;
                    return table.TryGetValue(key, out var mapped)
                        ? mapped
                        : mapRest ?? throw new FormatException(Localizer.T(
                            GlobalEn._9559C9AB505C032AC8E94DCE09082A2E,
                            Truncate(key)));
                };
            case GlobalEn._A09B22A3F95AE69E83AB2DD1BAC8AF34: // number parse
                var numberCulture = CultureOrInvariant(args, 0, name);
                return (value, _) =>
                {
                    if (value is null or decimal or long or int or double or float or short or byte)
                    {
                        return value;
                    }
                    var text = AsText(value).Trim();
                    if (text.Length == 0)
                    {
                        return null;
                    }
                    if (!decimal.TryParse(text, NumberStyles.Number, numberCulture, out var number))
                    {
                        throw new FormatException(Localizer.T(
                            GlobalEn._55B23F7543E330ADEEACB361979CD3C7, Truncate(text), numberCulture.Name));
                    }
                    return number;
                };
            case GlobalEn._82342ACD1A4B5DF62A09D75FC90C3CDF: // round
                var places = ParseInt(Arg(args, 0, name), name);
                return (value, _) => value is null
                    ? null
                    : Math.Round(ToDecimal(value), places, MidpointRounding.AwayFromZero);
            case GlobalEn._03D00E45C8B00BDE5AC0DEF2F9CBB579: // date parse
                var dateFormat = Arg(args, 0, name);
                var dateCulture = CultureOrInvariant(args, 1, name);
                return (value, _) =>
                {
                    if (value is null or DateTime or DateTimeOffset)
                    {
                        return value;
                    }
                    var text = AsText(value).Trim();
                    if (text.Length == 0)
                    {
                        return null;
                    }
                    if (!DateTime.TryParseExact(text, dateFormat, dateCulture,
                            DateTimeStyles.None, out var parsed))
                    {
                        throw new FormatException(Localizer.T(
                            GlobalEn._06E23E49F81D3FEA5B9B7F2ADC6136D0, Truncate(text), dateFormat));
                    }
                    return parsed;
                };
            case GlobalEn._86907FABEDEB35FCCDA45A27E4AA1AC4: // format date
                var outputFormat = Arg(args, 0, name);
                return (value, _) => value switch
                {
                    null => null,
                    DateTime dt => dt.ToString(outputFormat, CultureInfo.InvariantCulture),
                    DateTimeOffset dto => dto.ToString(outputFormat, CultureInfo.InvariantCulture),
                    _ => DateTime.TryParse(AsText(value), CultureInfo.InvariantCulture,
                             DateTimeStyles.RoundtripKind, out var dx)
                        ? dx.ToString(outputFormat, CultureInfo.InvariantCulture)
                        : throw new FormatException(Localizer.T(
                            GlobalEn.aab22bbb26c448ee9a04f8d86c50182c, Truncate(AsText(value) ?? string.Empty)))
                };
            case GlobalEn._075425A120B252383B21E384289F5092: // bool
                return static (value, _) => value is null ? null : ToBool(value, true);
            case GlobalEn._31E107B33E8CE5D9B2D7C0A3DC6A9A73: // mask, keeping the last n characters
                var visible = args.Length == 0 ? 0 : ParseInt(Arg(args, 0, name), name);
                return (value, _) =>
                {
                    var s = AsText(value);
                    if (s == null)
                    {
                        return value;
                    }

                    var hiddenCount = Math.Max(0, s.Length - visible);
                    var stars = new string('*', hiddenCount);
                    var tail = visible <= 0 || s.Length <= visible
                        ? (visible >= s.Length ? s : string.Empty)
                        : s[^visible..];
                    return stars + tail;
                };
            case GlobalEn.edbce3a6e7a35563a0aaff003a203881: // sha256
                return static (value, _) =>
                {
                    var s = AsText(value);
                    return s is null
                        ? value
                        : Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                            Encoding.UTF8.GetBytes(s)));
                };
            case GlobalEn._4F65F9DAFBFE9597DFD8623D12B25365: // keyed obfuscation
                var secret = args.Length != 0 ? args[0] : string.Empty;
                return (value, _) =>
                {
                    var s = AsText(value);
                    return s is null ? value : ObfuscationMask.Apply(s, GlobalEn.b2ffaa62db774645a25843b326d8aa17 + secret, null);
                };
            case GlobalEn._9A72C3193DE7C18AFF6CDD899C2304CA: // drop — always null
                return static (_, _) => null;
            case GlobalEn._BCC8177BD192139E29860934E71A3DE9: // json
                return static (value, _) =>
                {
                    if (value is null or RawJson)
                    {
                        return value;
                    }
                    var text = AsText(value);
                    try
                    {
                        JsonNode.Parse(text); // validates + throws JsonException on malformed text
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        throw new FormatException(Localizer.T(GlobalEn._F1E9C0F7A973F1218DFF1011D9EEA348));
                    }
                    return new RawJson(text);
                };
            case GlobalEn.edaf2dca4e83440bfd074f93c497f7b8: // new guid
                return static (_, _) => Guid.NewGuid().ToString("D");
            case GlobalEn._1CAE63F1A4F79E666E65841A13ACC09C: // record number
                return static (_, ctx) => ctx.RecordNumber;
            case GlobalEn.eee8b30cdd077a9f7d86c1f513594dfc: // run id
                return static (_, ctx) => ctx.RunId;
            default:
                throw new IntegrationConfigException(Localizer.T(
                    GlobalEn._45D9A9E950517A3263862D6E066EDCCC, name, string.Join(GlobalEn._1B7793CC0F2CF5587000C5E8F242A5C2, Syntaxes)));
        }
    }

    /// <summary>Renders a cell value as invariant text.</summary>
    private static string? AsText(object? value) => global::ApiCompatibility.ValueFormatter.ToInvariantString(value);

    /// <summary>Shortens a value quoted in a diagnostic to at most 40 characters.</summary>
    internal static string Truncate(string text)
    {
        if (text.Length > 40)
        {
            return text[..40] + GlobalEn._B809B09F992CD2BBF3FB33FFC50C1E52;
        }
        return text;
    }

    /// <summary>The canonical operation syntaxes, for diagnostics/the UI.</summary>
    private static readonly string[] Syntaxes =
    [
        GlobalEn._23CEDABA33C4DF3297EF5AFEC7CBCC50, GlobalEn._BE05F57A2B9AB19CDD4AFD1EA83B72C9, GlobalEn._47CB11F1D39B382A97673F547FD533C7, GlobalEn._BDF51D7187C8B89C0306C65D49C15246, GlobalEn._6954908DDD928BE83F045A675DF03055, GlobalEn._CE01FDE0E73AEFDB18861FC9E46A966E, GlobalEn._23326AA78D8A37481B7B784EF254E6AF, GlobalEn._60B268BFE932D5C13DBDF0C1A32CA660, GlobalEn._4152749324874328E53D179BE82632BF, GlobalEn._09A060F4AF2FE0B8036DBC3CE49C741D, GlobalEn._8EA01262CC76A3B59431F863C18E5472, GlobalEn.b7037f8b08c9015a57113ff196dce41b, GlobalEn._73D26E7E070C4D83FE51FE3EA3240D91, GlobalEn._EA3A74EC948385238BCD1C09E858270A, GlobalEn._75ECB8DCE088E46F06C45F5B9BFBFC84, GlobalEn._075425A120B252383B21E384289F5092, GlobalEn._5BEFC4C9B4BE888A66E42CB5661B40BF, GlobalEn.edbce3a6e7a35563a0aaff003a203881, GlobalEn._40BBF2AD1011D3B10F79DC295CB98817, GlobalEn._9A72C3193DE7C18AFF6CDD899C2304CA, GlobalEn._BCC8177BD192139E29860934E71A3DE9, GlobalEn.edaf2dca4e83440bfd074f93c497f7b8, GlobalEn._1CAE63F1A4F79E666E65841A13ACC09C, GlobalEn.eee8b30cdd077a9f7d86c1f513594dfc
    ];

    private static string Arg(string[] args, int index, string step)
    {
        if (index >= args.Length)
        {
            throw new IntegrationConfigException(Localizer.T(GlobalEn.b61acdb4791f487d8f4553ab3851aaa0, step, index + 1));
        }

        return args[index];
    }

    private static int ParseInt(string text, string step)
    {
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            throw new IntegrationConfigException(Localizer.T(
                GlobalEn.f011684bfa9f4db073b5d68c7833d04b, step, text));
        }
        return value;
    }

    private static CultureInfo CultureOrInvariant(string[] args, int index, string step)
    {
        if (index >= args.Length || args[index].Length == 0)
        {
            return CultureInfo.InvariantCulture;
        }
        try
        {
            return CultureInfo.GetCultureInfo(args[index]);
        }
        catch (CultureNotFoundException)
        {
            throw new IntegrationConfigException(Localizer.T(
                GlobalEn._067BF1841AF0105F7F3A712B4F057C93, step, args[index]));
        }
    }

    /// <summary>Converts a runtime numeric value to <see cref="decimal"/> for the numeric steps.</summary>
    internal static decimal ToDecimal(object value) => value switch
    {
        decimal d => d,
        long or int or short or byte or sbyte or uint or ushort or ulong
            => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
        double or float => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
        _ => decimal.TryParse(AsText(value)?.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                 CultureInfo.InvariantCulture, out var d)
            ? d
            : throw new FormatException(Localizer.T(
                GlobalEn._4B6B47DA011D2E06C8387940B5CC768F, Truncate(AsText(value) ?? string.Empty)))
    };

    /// <summary>
    /// Normalizes a boolean-ish value to <c>bool</c>. Integral 0/1 and the canonical true/false
    /// tokens are always accepted; the short yes/no tokens are accepted only when
    /// <paramref name="strict"/> is true. Anything else fails the row.
    /// </summary>
    internal static bool ToBool(object value, bool strict)
    {
        if (value is bool b)
        {
            return b;
        }
        if (value is long or int or short or byte or decimal)
        {
            var n = ToDecimal(value);
            if (n == decimal.Zero)
            {
                return false;
            }
            if (n == decimal.One)
            {
                return true;
            }
            throw new FormatException(Localizer.T(GlobalEn._AE262B6FD45F219C209A59D047CC5510, AsText(value)));
        }
        var token = (AsText(value) ?? string.Empty).Trim().ToLowerInvariant();
        switch (token)
        {
            case GlobalEn._0EB9D781F2F32AF082CC0F14D214E225: // true
            case "1":
                return true;
            case GlobalEn.e5fa4136d9840fbf39f0e4c72eb85e09: // false
            case "0":
                return false;
            case GlobalEn._3F67623A201FD4487D871E0A15D2FC6C: // yes
            case GlobalEn._D09F5AAF0E97754E4C0BB0F5A5F52559: // sim
            case "s":
            case "t":
            case "y":
                if (strict)
                {
                    return true;
                }
                break;
            case GlobalEn._83766933E1945D009231E31358DBA4F3: // no
            case GlobalEn.f1284d4748d5f2db0b69ff37c7a3a50a: // nao
            case GlobalEn._9110C2775E8D1CA9314F84B4B4A628C3: // não
            case "f":
            case "n":
                if (strict)
                {
                    return false;
                }
                break;
        }
        throw new FormatException(Localizer.T(
            GlobalEn._AE262B6FD45F219C209A59D047CC5510, Truncate(token)) +
            (strict ? string.Empty : Localizer.T(GlobalEn._C6FDCA982E4D0DA4BEE0E8E3073288AE)));
    }
}
