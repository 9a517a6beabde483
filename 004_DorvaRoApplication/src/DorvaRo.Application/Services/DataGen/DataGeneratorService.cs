/*
 * Generates synthetic rows from a per-column plan and writes them to a database table or to a
 * SQLite, SQL insert, CSV or JSON file. Plans come either from a database schema with optional
 * foreign keys, or from a sample JSON, CSV or XML text whose values drive type inference.
 * Validate, GenerateAsync and the write paths all go through ResolveStrategy, so they agree on
 * each column's effective strategy and on which columns are skipped. GenerateAsync builds one
 * producer closure per column, all sharing a single Random, and streams rows as dictionaries. The
 * write paths first gather foreign-key value pools, then batch or stream those rows to the target.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using ApiCompatibility;
using DataExport;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using Export;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Resources;

namespace DorvaRo.Application.Services.DataGen;

/// <summary>Data generator: schema inference, preview, and writing to a table or a file.</summary>
public sealed class DataGeneratorService : IDataGeneratorService
{
    /// <summary>Maximum number of values per FK column (to keep memory bounded).</summary>
    private const int FkPoolLimit = 10000;

    /// <summary>Rows accumulated before writing to the target table.</summary>
    private const int TableBatchRows = 5000;

    /// <summary>
    /// Public mask defaults for callers; each consists only of '9' characters, the character that
    /// Validate requires in a masked-sequence mask.
    /// </summary>
    public const string DefaultCodeMask = "999999";
    public const string DefaultPostalMask = "99999";

    /// <summary>
    /// Resolves providers both for caller connections and for the SQLite profile built when writing
    /// a database file.
    /// </summary>
    private readonly IProviderFactory _factory;
    private readonly ILogger<DataGeneratorService> _log;
    /// <summary>
    /// Optional; when no gate is supplied, RequireLicense never blocks.
    /// </summary>
    private readonly ILicenseGate? _license;

    public DataGeneratorService(IProviderFactory factory, ILogger<DataGeneratorService>? logger = null, ILicenseGate? license = null)
    {
        _factory = factory;
        // Falls back to the null logger so _log is never null and logging calls need no checks.
        _log = logger ?? NullLogger<DataGeneratorService>.Instance;
        _license = license;
    }

    private void RequireLicense()
    {
        // Throws only when a gate exists and reports not activated; a null gate passes. Only the
        // two write methods call this, so inference, validation and GenerateAsync work without
        // activation.
        if (_license is { IsActivated: false })
            throw new InvalidOperationException(Localizer.T(SR.App_DataGenLicenseRequired));
    }

    // ---------------------------------------------------------------- schema

    public IReadOnlyList<ColumnGenPlan> InferFromSchema(
        IReadOnlyList<ColumnSchema> columns,
        IReadOnlyList<ForeignKeyRef>? foreignKeys = null)
    {
        // Grouping by name case-insensitively keeps only the first reference per column, so a
        // column listed in several keys maps to one reference; a null list means no foreign keys.
        var fkByColumn = (foreignKeys ?? Array.Empty<ForeignKeyRef>())
            .GroupBy(f => f.ColumnName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var plans = new List<ColumnGenPlan>(columns.Count);
        foreach (var c in columns)
        {
            // RawType is kept alongside the category because WriteToFileAsync prefers it as the
            // column type when it creates a SQLite table or writes headers.
            var category = ColumnType.Categorize(c.DataType);
            var plan = new ColumnGenPlan
            {
                ColumnName = c.ColumnName,
                Category = category,
                RawType = c.DataType,
                MaxLength = c.MaxLength,
                NumericPrecision = c.NumericPrecision,
                NumericScale = c.NumericScale,
                IsNullable = c.IsNullable,
                IsPrimaryKey = c.IsPrimaryKey,
                IsIdentity = c.IsIdentity,
                Strategy = GenStrategy.Auto
            };
            // Lookup ignores case, so a key on "CustomerId" matches a column "customerid"; such a
            // column gets an explicit ForeignKey strategy instead of Auto.
            if (fkByColumn.TryGetValue(c.ColumnName, out var fk))
            {
                plan.ForeignKey = fk;
                plan.Strategy = GenStrategy.ForeignKey;
            }
            plans.Add(plan);
        }
        return plans;
    }

    // ---------------------------------------------------------------- model

    /// <summary>Builds a generation plan from a sample model: column names come from the CSV header,
    /// the XML child element names or the JSON property names; types are inferred from the sample values.</summary>
    public ModelInference InferFromModel(string text, ModelFormat format)
    {
        // Whitespace-only input is rejected here, before any parser runs.
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException(Localizer.T(SR.Gen_ModelEmpty));

        // Each parser throws FormatException when the text has the wrong shape; an enum value
        // without a case does too.
        return format switch
        {
            ModelFormat.JsonObject => InferJson(text, asArray: false),
            ModelFormat.JsonArray => InferJson(text, asArray: true),
            ModelFormat.Csv => InferCsv(text),
            ModelFormat.Xml => InferXml(text),
            _ => throw new FormatException(Localizer.T(SR.Gen_ModelFormatUnknown))
        };
    }

    /// <summary>Format validation without full generation: throws with a readable
    /// message if the template text cannot be parsed in the given format; otherwise
    /// returns silently.</summary>
    public void ValidateModelText(string text, ModelFormat format) => InferFromModel(text, format);

    /// <summary>
    /// Malformed JSON surfaces as the parser's JsonException, not as FormatException; only shape
    /// problems are reported through the localized messages.
    /// </summary>
    private static ModelInference InferJson(string text, bool asArray)
    {
        // The elements collected below belong to this document and become invalid once it is
        // disposed, so all reading finishes inside this method.
        using var doc = JsonDocument.Parse(text);
        List<JsonElement> rows = [];
        if (asArray)
        {
            // Array mode requires every element to be an object; a single scalar element rejects
            // the whole model.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                throw new FormatException(Localizer.T(SR.Gen_ModelJsonArrayNeeded));
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object)
                    throw new FormatException(Localizer.T(SR.Gen_ModelJsonArrayElementsNeeded));
                rows.Add(el);
            }
        }
        else
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new FormatException(Localizer.T(SR.Gen_ModelJsonObjectNeeded));
            rows.Add(doc.RootElement);
        }
        // An empty array "[]" produces no rows and is rejected like empty text.
        if (rows.Count == 0)
            throw new FormatException(Localizer.T(SR.Gen_ModelEmpty));

        // Column names = union across all rows (a field missing in some rows is still one column).
        var names = new List<string>();
        // Names compare ordinally, so "Name" and "name" become two columns; the list keeps
        // first-appearance order.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
            foreach (var p in row.EnumerateObject())
                if (seen.Add(p.Name)) names.Add(p.Name);

        // Every column gets one sample per row, with null where the row lacks the property. For
        // example, [{"a":1},{"a":2,"b":"x"}] gives a = ["1","2"] and b = [null,"x"], so only b is
        // inferred as nullable.
        var samples = names.ToDictionary(n => n, _ => new List<string?>(), StringComparer.Ordinal);
        foreach (var row in rows)
            foreach (var n in names)
                samples[n].Add(row.TryGetProperty(n, out var v) ? JsonToString(v) : null);

        var plans = names.Select(n => InferFromValues(n, samples[n])).ToList();
        return new ModelInference(plans, rows.Count);
    }

    /// <summary>
    /// Numbers keep their raw text, so "1.50" stays intact; booleans become "true"/"false", which
    /// bool.TryParse accepts; nested objects and arrays become raw JSON text and infer as Text.
    /// </summary>
    private static string? JsonToString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => el.GetRawText()
    };

    /// <summary>
    /// The first record is the header and the rest are samples; a header-only text yields columns
    /// with no samples, which InferFromValues marks as nullable Text.
    /// </summary>
    private static ModelInference InferCsv(string text)
    {
        var records = ParseCsv(text);
        if (records.Count < 1)
            throw new FormatException(Localizer.T(SR.Gen_ModelEmpty));

        var header = records[0];
        // A blank header name is rejected. Header names are trimmed later, but sample values are
        // not.
        if (header.Count == 0 || header.Any(string.IsNullOrWhiteSpace))
            throw new FormatException(Localizer.T(SR.Gen_ModelCsvNeedsHeader));

        var samples = header.Select(_ => new List<string?>()).ToArray();
        for (int r = 1; r < records.Count; r++)
        {
            var rec = records[r];
            // Short records are padded with null for the missing columns; fields beyond the
            // header's count are ignored.
            for (int i = 0; i < header.Count; i++)
                samples[i].Add(i < rec.Count ? rec[i] : null);
        }
        var plans = header.Select((h, i) => InferFromValues(h.Trim(), samples[i])).ToList();
        // The row count excludes the header; since at least one record exists here, the result is
        // never negative.
        return new ModelInference(plans, Math.Max(0, records.Count - 1));
    }

    private static ModelInference InferXml(string text)
    {
        XDocument doc;
        // Any parse failure is rewrapped as FormatException carrying the parser's message.
        try { doc = XDocument.Parse(text); }
        catch (Exception ex) { throw new FormatException(Localizer.T(SR.Gen_ModelXmlBad, ex.Message)); }
        if (doc.Root is null)
            throw new FormatException(Localizer.T(SR.Gen_ModelEmpty));

        // Each direct child of the root is treated as one record.
        var rows = doc.Root.Elements().ToList();
        if (rows.Count == 0)
            throw new FormatException(Localizer.T(SR.Gen_ModelXmlNeedsElements));

        // Single record case: the root's children are all leaf elements, so the root itself
        // is the one record rather than each of its children being a record.
        if (rows.All(e => !e.HasElements))
            rows = [doc.Root];

        // Columns are keyed by local name, so namespace prefixes are ignored.
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var samples = new Dictionary<string, List<string?>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            foreach (var child in row.Elements())
            {
                var name = child.Name.LocalName;
                // Unlike the JSON and CSV paths, a record without an element adds no null. For
                // example, <r><a>1</a></r><r><b>2</b></r> gives a = ["1"] and b = ["2"], neither
                // nullable; only empty elements produce null samples.
                if (seen.Add(name)) { names.Add(name); samples[name] = new List<string?>(); }
                // child.Value joins all descendant text, so a nested element contributes its
                // concatenated text as a single sample.
                samples[name].Add(string.IsNullOrEmpty(child.Value) ? null : child.Value);
            }
        }
        if (names.Count == 0)
            throw new FormatException(Localizer.T(SR.Gen_ModelXmlNeedsElements));

        var plans = names.Select(n => InferFromValues(n, samples[n])).ToList();
        // The row count is the number of records: either the root's children or 1 in the
        // single-record case.
        return new ModelInference(plans, rows.Count);
    }

    // ------------------------------------------------ values + type inference

    private static ColumnGenPlan InferFromValues(string name, List<string?> values)
    {
        // A column is nullable when any sample is null, or when there are no samples at all.
        var present = values.Where(v => v != null).Select(v => v!).ToList();
        bool nullable = values.Count == 0 || values.Any(v => v == null);
        var category = InferCategory(present);

        int? maxLen = null;
        if (category == TypeCategory.Text && present.Count > 0)
            maxLen = present.Max(v => v.Length);

        // Text length is the longest sample but at least 20: samples "ab" and "abcd" give 4, then
        // 20; a 35-character sample gives 35. If every sample is empty, the length stays 0, which
        // BuildProducer treats as no limit.
        return new ColumnGenPlan
        {
            ColumnName = name,
            Category = category,
            IsNullable = nullable,
            MaxLength = (maxLen > 0) ? Math.Max(maxLen.Value, 20) : maxLen,
            Strategy = GenStrategy.Auto
        };
    }

    /// <summary>
    /// Checks run in a fixed order, and the first category that every value satisfies wins. An
    /// empty list is Text.
    /// </summary>
    private static TypeCategory InferCategory(List<string> values)
    {
        if (values.Count == 0) return TypeCategory.Text;

        bool AllMatch(Func<string, bool> f) => values.All(f);

        // Only "true"/"false" in any case pass here, so "1" and "0" fall through and infer as
        // integers.
        if (AllMatch(v => bool.TryParse(v, out _)))
            return TypeCategory.Boolean;
        // Integers are tested before decimals: "1","2" gives Int32, while "1","2.5" gives Decimal.
        // NumberStyles.Integer allows a sign and surrounding spaces, but no separators or decimal
        // point.
        if (AllMatch(v => long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
        {
            // Parsing cannot fail here because every value already passed TryParse. A single value
            // outside the int range, such as "3000000000", makes the column Int64.
            bool needsLong = values.Any(v => long.Parse(v, CultureInfo.InvariantCulture) is > int.MaxValue or < int.MinValue);
            return needsLong ? TypeCategory.Int64 : TypeCategory.Int32;
        }
        // NumberStyles.Float accepts exponents, so "1e3" counts as Decimal.
        if (AllMatch(v => decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            return TypeCategory.Decimal;
        if (AllMatch(v => Guid.TryParse(v, out _)))
            return TypeCategory.Guid;
        // Guid is tested before dates so that GUID text never reaches the date parser.
        if (AllMatch(v => DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _)))
        {
            // A colon or a 'T' in any value implies a time part, giving DateTime; otherwise the
            // column is Date.
            bool hasTime = values.Any(v => v.Contains(':') || v.Contains('T'));
            return hasTime ? TypeCategory.DateTime : TypeCategory.Date;
        }
        return TypeCategory.Text;
    }

    // ------------------------------------------------ CSV parser

    private static List<List<string>> ParseCsv(string text)
    {
        // A small state machine that splits text into records of fields. Fields are not trimmed,
        // and commas, quotes and line breaks inside a quoted section are kept as data. For
        // example, "a,b\n1,2" gives [[a,b],[1,2]].
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;
        bool fieldStarted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                // Inside quotes a doubled quote is a literal quote and a single quote closes the
                // section; a carriage return inside quotes is kept.
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else inQuotes = false;
                }
                else field.Append(c);
                continue;
            }

            switch (c)
            {
                case '\r':
                    continue; // carriage returns are dropped; rows end at \n
                case '"':
                    // A quote opens quoting even in mid-field, so ab"c,d" becomes the single field
                    // abc,d.
                    inQuotes = true; fieldStarted = true; break;
                case ',':
                    // Setting fieldStarted after a comma makes a trailing "a," end as two fields,
                    // "a" and an empty one.
                    row.Add(field.ToString()); field.Clear(); fieldStarted = true; break;
                case '\n':
                    row.Add(field.ToString()); field.Clear();
                    rows.Add(row); row = new List<string>();
                    // After a newline the state resets, so text ending in "\n" adds no empty
                    // trailing record, while a blank line in the middle adds a record with one
                    // empty field.
                    fieldStarted = false;
                    break;
                default:
                    field.Append(c); fieldStarted = true; break;
            }
        }
        // The last line without a final newline is still emitted as a record.
        if (fieldStarted || field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }

    // ---------------------------------------------------------------- validate

    public IReadOnlyList<GenWarning> Validate(DataGenRequest request)
    {
        // Each warning carries the column name (empty for request-level problems) and a flag.
        // Range, mask, probability, null-conflict and missing-reference problems set the flag to
        // true; type mismatches and the defaulted non-null column set it to false.
        var warnings = new List<GenWarning>();
        if (request.RowCount <= 0)
            warnings.Add(new GenWarning(string.Empty, Localizer.T(SR.Gen_RowCountPositive), true));
        foreach (var col in request.Columns)
        {
            // Auto columns are checked by the strategy they will actually use.
            var strategy = ResolveStrategy(col);
            bool textual = col.Category is TypeCategory.Text or TypeCategory.UnboundedText;
            // An Unknown category warns only when the column will produce values.
            if (col.Category == TypeCategory.Unknown && strategy is not GenStrategy.Skip and not GenStrategy.Null)
                warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_TypeUnsupported), false));
            if (!col.IsNullable && strategy == GenStrategy.Null)
                warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_NotNullableWithNull), true));
            // A non-nullable, non-identity column that is skipped depends on the database
            // supplying a default.
            if (!col.IsNullable && strategy == GenStrategy.Skip && !col.IsIdentity)
                warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_NotNullableWithDefault), false));
            if (strategy is GenStrategy.Words or GenStrategy.FirstName or GenStrategy.LastName or GenStrategy.FullName or GenStrategy.Email or GenStrategy.City or GenStrategy.Phone or GenStrategy.Cpf or GenStrategy.Cep or GenStrategy.Cnpj or GenStrategy.MaskedSequence or GenStrategy.PostalCode && !textual)
                warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_TextStrategyOnNonText), false));
            if (strategy == GenStrategy.Sequence && col.Category is not (TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64))
                warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_SequenceRequiresInteger), false));
            // For these strategies options are optional: only non-empty text that fails to parse
            // warns, because BuildProducer falls back to default ranges.
            if (strategy is GenStrategy.Range or GenStrategy.RandomDecimal)
            {
                if (col.Options is { Length: > 0 } && !TryParseRange(col.Options, out _, out _))
                    warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_BadRange), true));
            }
            // These strategies warn even when options are empty, since TryParseRange fails on
            // blank input.
            if (strategy is GenStrategy.IntRange or GenStrategy.DecimalRange)
                if (!TryParseRange(col.Options, out _, out _))
                    warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_BadRange), true));
            if (strategy == GenStrategy.MaskedSequence)
            {
                // Without a '9' the producer ignores the mask and uses the default one.
                if (col.Options is { Length: > 0 } && !col.Options.Contains('9'))
                    warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_MaskNeedsDigit), true));
            }
            if (strategy == GenStrategy.PostalCode)
            {
                // A custom mask is honoured only if it contains '9' or 'A'.
                if (col.Options is { Length: > 0 } && !(col.Options.Contains('9') || col.Options.Contains('A')))
                    warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_AlphaMaskNeedsSubstitution), true));
            }
            if (strategy == GenStrategy.BoolPair)
            {
                // Accepted forms are "yes,no" or "yes,no,percent" with a percent from 0 to 100.
                if (col.Options is { Length: > 0 } && !TryParsePercent(col.Options, out _, out _, out _))
                    warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_BadProbability), true));
            }
            if (strategy == GenStrategy.DateBetween)
                if (col.Options is { Length: > 0 } && !TryParseDateRange(col.Options, out _, out _))
                    warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_BadDateRange), true));
            // Empty or all-blank options yield no choices, and the producer would emit null.
            if (strategy == GenStrategy.PickList && ParseChoices(col.Options).Length == 0)
                warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_ChoiceNeedsList), true));
            // Null options yield a constant null; an empty string is not null, so it passes here.
            if (strategy == GenStrategy.Fixed && col.Options is null && !col.IsNullable)
                warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_FixedValueNull), true));
            if (strategy == GenStrategy.ForeignKey && col.ForeignKey is null)
                warnings.Add(new GenWarning(col.ColumnName, Localizer.T(SR.Gen_FkWithoutReference), true));
        }
        return warnings;
    }

    // ---------------------------------------------------------------- generate

    public async IAsyncEnumerable<IDictionary<string, object?>> GenerateAsync(
        DataGenRequest request,
        IReadOnlyDictionary<string, IReadOnlyList<object>>? fkPools = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // With a seed, the same request reproduces the same rng-driven values; Guid values and the
        // default date range (which ends today) do not depend on the seed.
        var rng = request.Seed.HasValue ? new Random(request.Seed.Value) : new Random();
        // Skipped columns are absent from the row dictionaries entirely, so writers only ever see
        // planned columns.
        var planned = request.Columns.Where(c => ResolveStrategy(c) != GenStrategy.Skip).ToList();
        // Duplicate column names make ToDictionary throw. Every producer shares rng, so the order
        // of columns and of null draws shapes every later value.
        var producers = planned.ToDictionary(c => c.ColumnName, c => BuildProducer(c, rng, fkPools), StringComparer.Ordinal);

        // A RowCount of zero or less yields no rows.
        for (int i = 0; i < request.RowCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            var row = new Dictionary<string, object?>(planned.Count, StringComparer.Ordinal);
            foreach (var c in planned)
            {
                // rng.Next(100) returns 0–99, so a NullPercent of 25 nulls about 25 of every 100
                // rows and 100 or more nulls every row. The draw consumes rng only for nullable
                // columns with a positive percent.
                if (c.IsNullable && c.NullPercent > 0 && rng.Next(100) < c.NullPercent)
                    row[c.ColumnName] = null;
                else
                    row[c.ColumnName] = producers[c.ColumnName](i);
            }
            yield return row;
            // Yields to the scheduler at rows 0, 1024, 2048 and so on, so a long synchronous run
            // returns control periodically.
            if ((i & 1023) == 0) { await Task.Yield(); }
        }
    }

    /// <summary>
    /// Resolves the strategy once and returns a closure from row index to value. Option parsing
    /// happens here, not per row.
    /// </summary>
    private static Func<int, object?> BuildProducer(ColumnGenPlan col, Random rng, IReadOnlyDictionary<string, IReadOnlyList<object>>? fkPools)
    {
        var strategy = ResolveStrategy(col);
        // A MaxLength of null, zero or less means no truncation.
        int? maxLen = col.MaxLength is > 0 ? col.MaxLength : null;

        // Truncates to the limit: with a limit of 10, "abcdefghijkl" becomes "abcdefghij".
        string Clip(string s) => (maxLen is { } max && s.Length > max) ? s[..max] : s;

        switch (strategy)
        {
            case GenStrategy.Null:
                return _ => null;

            case GenStrategy.Sequence:
                // One-based: row 0 yields 1. Values are clamped to the category, so an Int16
                // column repeats 32767 beyond that many rows.
                return i => ClampIntegerRange(col.Category, i + 1L);

            case GenStrategy.Guid:
                // A Guid column gets a Guid value and any other column gets its string form, which
                // is not clipped.
                return _ => col.Category == TypeCategory.Guid ? (object)Guid.NewGuid() : Guid.NewGuid().ToString();

            case GenStrategy.Bool:
                return _ => rng.Next(2) == 1;

            case GenStrategy.FirstName:
                return _ => Clip(FakeDataGenerator.RandomFirstName(rng));

            case GenStrategy.LastName:
                return _ => Clip(FakeDataGenerator.RandomLastName(rng));

            case GenStrategy.FullName:
                return _ => Clip(FakeDataGenerator.RandomFullName(rng));

            case GenStrategy.City:
                return _ => Clip(FakeDataGenerator.RandomCity(rng));

            case GenStrategy.Email:
                return _ => Clip(FakeDataGenerator.RandomEmail(rng));

            case GenStrategy.Phone:
                return _ => Clip(FakeDataGenerator.RandomPhoneNumber(rng));

            case GenStrategy.Cpf:
                return _ => Clip(FakeDataGenerator.RandomNationalId(rng));

            case GenStrategy.Cep:
                return _ => Clip(FakeDataGenerator.RandomReferenceCode(rng));

            case GenStrategy.Cnpj:
                return _ => Clip(FakeDataGenerator.RandomCompanyTaxId(rng));

            case GenStrategy.PostalCode:
            {
                string? opts = col.Options;
                // A custom mask is trimmed and used only if it contains '9' or 'A'; otherwise the
                // default mask applies.
                string mask = opts is { Length: > 0 } && (opts.Contains('9') || opts.Contains('A')) ? opts.Trim() : Lorem.DefaultAlphaMask;
                return _ => Clip(FakeDataGenerator.RandomFromMask(rng, mask));
            }

            case GenStrategy.MaskedSequence:
            {
                string? opts = col.Options;
                string mask = opts is { Length: > 0 } && opts.Contains('9') ? opts.Trim() : Lorem.DefaultDigitMask;
                // The number comes from the row index plus one, like Sequence, so row 0 fills the
                // mask from 1.
                return i => Clip(FakeDataGenerator.FillDigitsFromNumber(mask, i + 1L));
            }

            case GenStrategy.BoolPair:
            {
                // Absent or invalid options fall back to the default pair at 50 percent.
                if (!TryParsePercent(col.Options, out int percent, out string yes, out string no))
                {
                    yes = Lorem.DefaultYesValue;
                    no = Lorem.DefaultNoValue;
                    percent = 50;
                }
                // Both values are converted once; text that does not fit the category stays a
                // string, following ConvertSample.
                object? yesValue = ConvertSample(col.Category, yes);
                object? noValue = ConvertSample(col.Category, no);
                // percent is the chance of the first value: 0 never picks it and 100 always does.
                return i => rng.Next(100) < percent ? yesValue : noValue;
            }

            case GenStrategy.Words:
            {
                // Non-numeric or non-positive options give three words.
                int count = int.TryParse(col.Options, out var c) && c > 0 ? c : 3;
                return i => Clip(FakeDataGenerator.RandomLoremText(rng, count));
            }

            case GenStrategy.Text:
            {
                // Options give length bounds, truncated toward zero, so "5,12.9" means 5 to 12.
                // Without options the range is 8 to maxLen, or 40 if there is no limit. With
                // maxLen 5, hi is raised to 8 and each length is then capped at 5.
                int lo, hi;
                if (!TryParseRange(col.Options, out var decLo, out var decHi))
                { hi = maxLen ?? 40; lo = 8; }
                else { lo = (int)decLo; hi = (int)decHi; }
                if (hi < lo) hi = lo;
                return i =>
                {
                    // Next's upper bound is exclusive, so the +1 makes hi reachable.
                    int len = rng.Next(lo, hi + 1);
                    if (maxLen is { } m && len > m) len = m;
                    return FakeDataGenerator.RandomLoremOfLength(rng, len);
                };
            }

            case GenStrategy.Range:
            case GenStrategy.IntRange:
            {
                // Without valid options the range depends on the category; option bounds are
                // truncated to whole numbers.
                long lo, hi;
                if (!TryParseRange(col.Options, out var decLo, out var decHi))
                {
                    var d = DefaultIntegerRange(col.Category);
                    lo = d.lo; hi = d.hi;
                }
                else { lo = (long)decLo; hi = (long)decHi; }
                if (hi < lo) hi = lo;
                // NextDouble is in [0,1), so the result stays within lo..hi. For lo=1 and hi=6, a
                // draw of 0.99 gives 1 + 5 = 6. The result is then clamped to the category's
                // range.
                return i => ClampIntegerRange(col.Category, lo == hi ? lo : lo + (long)(rng.NextDouble() * (hi - lo + 1)));
            }

            case GenStrategy.RandomDecimal:
            case GenStrategy.DecimalRange:
            {
                decimal lo, hi;
                // The default range is 0 to 10000.
                if (!TryParseRange(col.Options, out lo, out hi)) { lo = 0; hi = 10000m; }
                if (hi < lo) hi = lo;
                // Scale comes from the column, defaulting to 2 and clamped to 0–10. For lo=0,
                // hi=10 and a draw of 0.12345, the value 1.2345 rounds to 1.23.
                int scale = Math.Clamp(col.NumericScale ?? 2, 0, 10);
                return i =>
                {
                    decimal value = lo + (decimal)rng.NextDouble() * (hi - lo);
                    value = Math.Round(value, scale, MidpointRounding.AwayFromZero);
                    // Double columns get a double; every other category gets the decimal.
                    return col.Category == TypeCategory.Double ? (object)(double)value : value;
                };
            }

            case GenStrategy.DateBetween:
            {
                DateTime from, to;
                // Without valid options, dates run from a fixed start date to today; option dates
                // are parsed with DateTimeStyles.None.
                if (!TryParseDateRange(col.Options, out from, out to)) { from = new DateTime(2015, 1, 1); to = DateTime.Today; }
                if (to < from) to = from;
                // The whole span is measured in seconds so that values carry a random time of day.
                double span = (to - from).TotalSeconds;
                return i =>
                {
                    var v = from.AddSeconds(rng.NextDouble() * span);
                    // Date drops the time, Time keeps only the time of day on day one of year one,
                    // and other categories get the full value.
                    return col.Category switch
                    {
                        TypeCategory.Date => v.Date,
                        TypeCategory.Time => new DateTime(1, 1, 1).Add(v.TimeOfDay),
                        _ => v
                    };
                };
            }

            case GenStrategy.PickList:
            {
                var choices = ParseChoices(col.Options);
                if (choices.Length == 0) return _ => null;
                // Uniform pick; each choice is converted again on every row.
                return i => ConvertSample(col.Category, choices[rng.Next(choices.Length)]);
            }

            case GenStrategy.Fixed:
            {
                // Converted once, so every row gets the same object; null options give null.
                var constant = col.Options is null ? null : ConvertSample(col.Category, col.Options);
                return _ => constant;
            }

            case GenStrategy.ForeignKey:
            {
                IReadOnlyList<object>? pool = null;
                fkPools?.TryGetValue(col.ColumnName, out pool);
                // A missing or empty pool produces null for every row, even when the column is not
                // nullable.
                if (pool is null || pool.Count == 0) return _ => null;
                // Uniform pick with replacement, so one key may repeat across rows.
                return i => pool[rng.Next(pool.Count)];
            }

            default:
                // Any strategy without a case here generates null.
                return _ => null;
        }
    }

    /// <summary>Effective strategy of a column: the explicit one, then a foreign key, the database
    /// default for identity columns, then a guess from the column name and its type.</summary>
    private static GenStrategy ResolveStrategy(ColumnGenPlan col)
    {
        if (col.Strategy != GenStrategy.Auto) return col.Strategy;
        if (col.ForeignKey is not null) return GenStrategy.ForeignKey;
        // Only reached for Auto columns: identity columns are left to the database.
        if (col.IsIdentity) return GenStrategy.Skip;

        // Normalizing lets name tokens match regardless of case, accents and separators.
        string n = NormalizeColumnName(col.ColumnName);

        bool Has(string token) => n.Contains(token, StringComparison.Ordinal);

        // Name guesses apply only to text columns, and the first matching token wins. A name
        // matching both a last-name and a first-name token becomes LastName because that check
        // comes first.
        if (col.Category is TypeCategory.Text or TypeCategory.UnboundedText)
        {
            if (Has(Lorem.EmailToken) || Has(Lorem.MailToken)) return GenStrategy.Email;
            if (Has(Lorem.NationalIdToken)) return GenStrategy.Cpf;
            if (Has(Lorem.TaxIdToken)) return GenStrategy.Cnpj;
            if (n == Lorem.ReferenceCodeName) return GenStrategy.Cep;
            if (Has(Lorem.AlphaMaskToken1) || Has(Lorem.AlphaMaskToken2) || Has(Lorem.AlphaMaskToken3) || Has(Lorem.AlphaMaskToken4) || n == Lorem.AlphaMaskName) return GenStrategy.PostalCode;
            if (Has(Lorem.LastNameToken1) || Has(Lorem.LastNameToken2)) return GenStrategy.LastName;
            if (Has(Lorem.FirstNameToken1) || Has(Lorem.FirstNameToken2)) return GenStrategy.FirstName;
            if (Has(Lorem.FullNameToken1) || n == Lorem.FullNameName || Has(Lorem.FullNameToken2) || Has(Lorem.FullNameToken3)) return GenStrategy.FullName;
            if (Has(Lorem.CityToken1) || Has(Lorem.CityToken2) || Has(Lorem.CityToken3)) return GenStrategy.City;
            if (Has(Lorem.PhoneToken1) || Has(Lorem.PhoneToken2) || Has(Lorem.PhoneToken3) || Has(Lorem.PhoneToken4) || Has(Lorem.PhoneToken5)) return GenStrategy.Phone;
        }

        // Falls back on the category. Integer keys become a Sequence and other integers a Range;
        // text matching a date token gets DateBetween; Json gets Fixed, which with no options
        // yields null; and any other category is Null when nullable, Words otherwise.
        return col.Category switch
        {
            TypeCategory.Int16 or TypeCategory.Int32 or TypeCategory.Int64
                => col.IsPrimaryKey ? GenStrategy.Sequence : GenStrategy.Range,
            TypeCategory.Boolean => GenStrategy.Bool,
            TypeCategory.Decimal or TypeCategory.Double => GenStrategy.RandomDecimal,
            TypeCategory.Date or TypeCategory.DateTime or TypeCategory.Time
                => GenStrategy.DateBetween,
            TypeCategory.Guid => GenStrategy.Guid,
            TypeCategory.Text => Has(Lorem.DateToken1) || Has(Lorem.DateToken2) ? GenStrategy.DateBetween : GenStrategy.Words,
            TypeCategory.UnboundedText => GenStrategy.Words,
            TypeCategory.Json => GenStrategy.Fixed, // null/value are the only generic options
            TypeCategory.Binary => GenStrategy.Null,
            _ => col.IsNullable ? GenStrategy.Null : GenStrategy.Words
        };
    }

    /// <summary>
    /// " Café-Name" becomes "cafename": lower-cased, decomposed so accents become separate marks,
    /// marks dropped, and every non-letter, non-digit character removed.
    /// </summary>
    private static string NormalizeColumnName(string name)
    {
        string lowered = name.Trim().ToLowerInvariant();
        var sb = new StringBuilder(lowered.Length);
        var normalized = lowered.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Int64 is left as is; every category except Int16 (including non-integers) is clamped to the
    /// int range.
    /// </summary>
    private static long ClampIntegerRange(TypeCategory cat, long value) => cat switch
    {
        TypeCategory.Int16 => Math.Clamp(value, short.MinValue, short.MaxValue),
        TypeCategory.Int64 => value,
        _ => Math.Clamp(value, int.MinValue, int.MaxValue)
    };

    /// <summary>
    /// Default bounds for Range when options are missing or invalid.
    /// </summary>
    private static (long lo, long hi) DefaultIntegerRange(TypeCategory cat) => cat switch
    {
        TypeCategory.Int16 => (0L, 30000L),
        TypeCategory.Int64 => (1L, 9_000_000_000L),
        _ => (1L, 1_000_000L)
    };

    /// <summary>Converts a string (from options) to a value of the required category.</summary>
    private static object? ConvertSample(TypeCategory cat, string value)
    {
        // Input is trimmed first. Any parse failure returns the trimmed string instead of
        // throwing, so an Int32 option "abc" reaches the writer as "abc"; text and other
        // categories return the string.
        value = value.Trim();
        try
        {
            return cat switch
            {
                TypeCategory.Int16 => short.Parse(value, CultureInfo.InvariantCulture),
                TypeCategory.Int32 => int.Parse(value, CultureInfo.InvariantCulture),
                TypeCategory.Int64 => long.Parse(value, CultureInfo.InvariantCulture),
                TypeCategory.Boolean => bool.Parse(value),
                TypeCategory.Decimal => decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture),
                TypeCategory.Double => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture),
                TypeCategory.Date or TypeCategory.DateTime or TypeCategory.Time =>
                    DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                TypeCategory.Guid => Guid.Parse(value),
                _ => value
            };
        }
        catch { return value; }
    }

    /// <summary>
    /// Requires exactly two comma-separated numbers in invariant culture, so the decimal point is
    /// '.' and "1,5" means 1 to 5. Order is not checked here; callers raise hi to lo.
    /// </summary>
    private static bool TryParseRange(string? opt, out decimal lo, out decimal hi)
    {
        lo = hi = 0;
        if (string.IsNullOrWhiteSpace(opt)) return false;
        var parts = opt.Split(',').Select(p => p.Trim()).ToArray();
        return parts.Length == 2
            && decimal.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lo)
            && decimal.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out hi);
    }

    /// <summary>
    /// "Y,N" gives 50 and true; "Y,N,30" gives 30; "Y,N,150" and any blank part return false, and
    /// the BoolPair caller then resets to its defaults.
    /// </summary>
    private static bool TryParsePercent(string? opt, out int percent, out string yes, out string no)
    {
        percent = 50;
        yes = no = string.Empty;
        if (string.IsNullOrWhiteSpace(opt)) return false;
        var parts = opt.Split(',').Select(p => p.Trim()).ToArray();
        if (parts.Length is < 2 or > 3 || parts[0].Length == 0 || parts[1].Length == 0) return false;
        yes = parts[0];
        no = parts[1];
        if (parts.Length == 2) return true;
        return int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out percent) && percent is >= 0 and <= 100;
    }

    /// <summary>
    /// Needs exactly two dates separated by a comma; a date cannot itself contain a comma.
    /// </summary>
    private static bool TryParseDateRange(string? opt, out DateTime from, out DateTime to)
    {
        from = to = default;
        if (string.IsNullOrWhiteSpace(opt)) return false;
        var parts = opt.Split(',').Select(p => p.Trim()).ToArray();
        return parts.Length == 2
            && DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
            && DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out to);
    }

    /// <summary>
    /// Blank entries are dropped, so "a,,b" gives ["a","b"]; there is no escaping, so a choice
    /// cannot contain a comma.
    /// </summary>
    private static string[] ParseChoices(string? opt)
        => string.IsNullOrWhiteSpace(opt)
            ? Array.Empty<string>()
            : opt.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();

    /// <summary>
    /// Lists identity columns that received an explicit, non-skip strategy, meaning generated
    /// values will be written into them.
    /// </summary>
    public IReadOnlyList<string> WritesIdentityColumns(DataGenRequest request)
        => request.Columns.Where(c => c.IsIdentity && ResolveStrategy(c) != GenStrategy.Skip).Select(c => c.ColumnName).ToList();

    public async Task<long> WriteToTableAsync(
        ConnectionProfile target, string table, DataGenRequest request,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        RequireLicense();
        // A connection type with no provider is reported with that type in the message.
        var provider = _factory.GetProviderFor(target)
                       ?? throw new InvalidOperationException(Localizer.T(LocalizedStrings.GetStringEntry4550(), target.Type.ToString()));

        // Foreign-key pools are read from the target connection itself.
        var fkPools = await CollectFkPoolsAsync(provider, target, request, ct).ConfigureAwait(false);

        // Column order follows the request and matches the keys of the generated row dictionaries.
        var columns = request.Columns
            .Where(c => ResolveStrategy(c) != GenStrategy.Skip)
            .Select(c => c.ColumnName)
            .ToList();

        // Identity columns with a strategy of their own keep their generated values.
        bool keepIdentity = request.Columns.Any(c => c.IsIdentity && ResolveStrategy(c) != GenStrategy.Skip);

        // The identity flag is true when any identity column is written, and it applies to the
        // whole insert.
        return await BulkWriteAsync(provider, target, table, request, fkPools, columns, keepIdentity, progress, ct).ConfigureAwait(false);
    }

    private async Task<long> BulkWriteAsync(
        IDatabaseProvider provider, ConnectionProfile target, string table, DataGenRequest request,
        IReadOnlyDictionary<string, IReadOnlyList<object>>? fkPools, IReadOnlyList<string> columns, bool keepIdentity,
        IProgress<int>? progress, CancellationToken ct)
    {
        long emitted = 0;
        // Rows accumulate up to TableBatchRows before each insert, so at most one batch is held in
        // memory.
        var batch = new List<IDictionary<string, object?>>(TableBatchRows);

        await foreach (var row in GenerateAsync(request, fkPools, ct).ConfigureAwait(false))
        {
            batch.Add(row);
            if (batch.Count >= TableBatchRows)
            {
                long w = await provider.BulkInsertAsync(target, table, columns, batch, keepIdentity, false, null, ct).ConfigureAwait(false);
                emitted += w;
                batch.Clear();
                // Progress is cumulative and based on the counts the provider returns: 12,000 rows
                // are inserted as 5000, 5000 and 2000, reporting 5000, 10000 and 12000.
                progress?.Report((int)emitted);
            }
        }
        // The remainder smaller than a batch is inserted after generation ends.
        if (batch.Count > 0)
        {
            long w = await provider.BulkInsertAsync(target, table, columns, batch, keepIdentity, false, null, ct).ConfigureAwait(false);
            emitted += w;
            progress?.Report((int)emitted);
        }

        _log.LogInformation(LocalizedStrings.GetStringEntry4548(), emitted, table);
        // Returns the sum of the counts reported by the provider.
        return emitted;
    }

    public async Task<long> WriteToFileAsync(
        string path, DataGenFileKind kind, string tableName, DataGenRequest request,
        ConnectionProfile? fkSource = null, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        RequireLicense();
        IReadOnlyDictionary<string, IReadOnlyList<object>>? fkPools = null;
        // Without a source, or when it has no provider, no pools are collected and foreign-key
        // columns produce null.
        IDatabaseProvider? fkProvider = fkSource is null ? null : _factory.GetProviderFor(fkSource);
        if (fkProvider is not null)
            fkPools = await CollectFkPoolsAsync(fkProvider, fkSource!, request, ct).ConfigureAwait(false);

        var plannedColumns = request.Columns.Where(c => ResolveStrategy(c) != GenStrategy.Skip).ToList();
        // Plans from a schema keep their raw database type; plans from a model fall back to the
        // category name.
        var columnSchemas = plannedColumns.Select(c => new ColumnSchema
        {
            ColumnName = c.ColumnName,
            DataType = c.RawType ?? c.Category.ToString(),
            MaxLength = c.MaxLength,
            IsNullable = c.IsNullable,
            IsPrimaryKey = c.IsPrimaryKey,
            IsIdentity = c.IsIdentity
        }).ToList();
        // keyCol is the first planned primary key and may be null. pkCol, needed by the SQL
        // writer, falls back to the first planned column and then to a fixed name.
        string? keyCol = plannedColumns.FirstOrDefault(c => c.IsPrimaryKey)?.ColumnName;
        string pkCol = keyCol ?? plannedColumns.FirstOrDefault()?.ColumnName ?? Lorem.RowNumberColumn;

        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        // Missing parent directories are created before any write.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        if (kind == DataGenFileKind.SqliteDatabase)
        {
            // On any failure (cancel or a bad value mid-population) the file is removed
            // rather than left behind half filled.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Pools are cleared just before this so no pooled connection keeps the old file open;
            // an existing file is replaced by a fresh database.
            if (File.Exists(path))
                File.Delete(path);
            try
            {
                // The table is created and filled under the name returned by ShortName.
                tableName = Presets.CloneTableRun.ShortName(tableName);
                // The database name comes from the file name, or a localized fallback when that is
                // empty.
                string dbName = Path.GetFileNameWithoutExtension(path) is { Length: > 0 } n ? n : LocalizedStrings.GetStringEntry4549();
                var profile = ConnectionProfile.Create(dbName, DatabaseType.Sqlite, "", 0, path, null, null, null, null, Ui.GeneratedGroup, null, null);
                var writeProvider = _factory.GetProviderFor(profile) ?? throw new InvalidOperationException(Localizer.T(LocalizedStrings.GetStringEntry4550(), profile.Type.ToString()));
                // The table is created from the planned schemas with keyCol as the key, which may
                // be null.
                await writeProvider.CreateTableAsync(profile, tableName, columnSchemas, keyCol, ct).ConfigureAwait(false);

                // Same identity rule as WriteToTableAsync.
                bool keepIdentity = plannedColumns.Any(c => c.IsIdentity && ResolveStrategy(c) != GenStrategy.Skip);
                return await BulkWriteAsync(writeProvider, profile, tableName, request, fkPools, plannedColumns.Select(c => c.ColumnName).ToList(), keepIdentity, progress, ct).ConfigureAwait(false);
            }
            catch
            {
                // Errors while deleting are swallowed so that the original exception is the one
                // rethrown.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                throw;
            }
        }

        // Other formats: rows are streamed to disk as they are generated, so memory stays bounded.
        long total = 0;
        // FileMode.Create truncates an existing file. The writer is disposed before the stream
        // because it is declared in the inner using.
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
        await using (var writer = CreateRowWriter(kind, stream, tableName, pkCol))
        {
            // Column metadata is written before any row.
            await writer.WriteColumnsAsync(columnSchemas, ct).ConfigureAwait(false);

            await foreach (var row in GenerateAsync(request, fkPools, ct).ConfigureAwait(false))
            {
                await writer.WriteRowAsync(row, ct).ConfigureAwait(false);
                total++;
                // Progress is reported every 1024 rows, plus once at the end.
                if ((total & 0x3FF) == 0) progress?.Report((int)total);
            }

            // Flushed explicitly before the writer and stream are disposed.
            await writer.FlushAsync(ct).ConfigureAwait(false);
        }

        progress?.Report((int)total);
        _log.LogInformation(LocalizedStrings.GetStringEntry4551(), total, path);
        return total;
    }

    /// <summary>Creates the row writer for the file format; the SQL writer needs the
    /// table name and the primary key column.</summary>
    private static IRowWriter CreateRowWriter(DataGenFileKind kind, Stream stream, string tableName, string pkColumn)
        => kind switch
        {
            DataGenFileKind.SqlInsert => new SqlRowWriter(stream, WriteMode.Insert, tableName, pkColumn, null, Lorem.SqlWriterSetting, null),
            DataGenFileKind.Csv => new CsvWriter(stream, ',', null, false, null, true),
            DataGenFileKind.Json => new JsonRowWriter(stream, false),
            _ => throw new NotSupportedException(kind.ToString())
        };

    /// <summary>For each column with <see cref="GenStrategy.ForeignKey"/>, fetches up to
    /// <see cref="FkPoolLimit"/> values of the referenced column from the source;
    /// returns null when there are no such columns.</summary>
    private async Task<IReadOnlyDictionary<string, IReadOnlyList<object>>?> CollectFkPoolsAsync(
        IDatabaseProvider provider, ConnectionProfile profile, DataGenRequest request, CancellationToken ct)
    {
        // Only columns that have a reference and still resolve to ForeignKey need pools; an
        // explicit different strategy overrides the key.
        var fkColumns = request.Columns.Where(c => c.ForeignKey is not null && ResolveStrategy(c) == GenStrategy.ForeignKey).ToList();
        if (fkColumns.Count == 0) return null;

        // The provider's dialect quotes the referenced table and column names.
        var dialect = provider.GetDialect();
        var pools = new Dictionary<string, IReadOnlyList<object>>(StringComparer.Ordinal);

        foreach (var col in fkColumns)
        {
            var fk = col.ForeignKey!;
            try
            {
                // No DISTINCT is used, so values repeated in the referenced column remain in the
                // pool and are picked more often.
                string query = "SELECT " + dialect.QuoteIdentifier(fk.RefColumn)
                             + " FROM " + dialect.QuoteIdentifier(fk.RefTable);
                var page = await provider.FetchPageAsync(
                    profile, DataOrigin.Query(query), fk.RefColumn, null, FkPoolLimit,
                    null, new[] { fk.RefColumn }, ct).ConfigureAwait(false);

                // Null and DBNull values are dropped, so a pool can hold fewer values than the
                // rows fetched.
                var values = page
                    .Select(r => r.TryGetValue(fk.RefColumn, out var v) ? v : null)
                    .Where(v => v is not null && v is not DBNull)
                    .Cast<object>()
                    .ToList();
                pools[col.ColumnName] = values;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed fetch is logged and leaves an empty pool, so that column generates
                // nulls; cancellation is not caught and propagates.
                _log.LogWarning(ex, LocalizedStrings.GetStringEntry4547(), col.ColumnName, fk.RefTable, fk.RefColumn);
                pools[col.ColumnName] = Array.Empty<object>();
            }
        }
        // Holds an entry for every foreign-key column, empty when its fetch failed.
        return pools;
    }
}
