using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DorvaRo.Application.Services.Integration;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Postback;

/// <summary>The postback body handlebar: <c>{{column}}</c> placeholders joined by the
/// <c>|</c> pipe into transform and protection steps, plus the control variables of
/// <see cref="Variables"/>. The body is a text file holding valid JSON: each
/// placeholder becomes the encoded text of its value when it sits inside a string (between
/// <c>"</c> quotes) and its raw JSON value otherwise, so a number or boolean arrives typed
/// rather than quoted.</summary>
/// <remarks><see cref="Find"/> yields the placeholders in order
/// (<c>{{</c> and <c>}}</c> around each name and its pipes), <see cref="Validate"/> checks
/// every name against the columns and <see cref="Variables"/> and every pipe against the
/// transforms, and <see cref="Render"/> splices the values in and parses the result as JSON,
/// raising rather than sending a malformed body.</remarks>
/// <example>
/// <code>
/// foreach (var f in PostbackTemplate.Find("{\"id\":\"{{id}}\",\"at\":\"{{$now|date}}\"}"))
///     Console.WriteLine($"{f.Start}..{f.End}: {f.Name} then {f.Pipes}");
/// </code>
/// </example>
/// <seealso cref="Variables"/>
public static class PostbackTemplate
{
    /// <summary>The handlebar's control variables. A placeholder names one with a leading
    /// <c>$</c>; <see cref="Render"/> reads its value from the variables it is given.</summary>
    public static readonly string[] Variables = ["$uuid", "$date", "$start", "$seq", "$now", "$page", "$pageSize", "$next", "$link"];

    /// <summary>
    /// This encoder leaves non-ASCII letters and HTML characters unescaped but still escapes
    /// quotes, backslashes and control characters.
    /// </summary>
    private static readonly JavaScriptEncoder Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

    /// <summary>The field names <see cref="SuggestProtection"/> protects by reversible encoding.</summary>
    private static readonly string[] SecretNames =
        ["password", "senha", "secret", "segredo", "token", "api_key", "apikey", "credential", "credencial", "authorization"];
    private static readonly string[] PhoneNames = ["phone", "telefone", "celular", "mobile", "whatsapp"];
    private static readonly string[] TaxIdNames = ["cpf", "cnpj", "ssn", "cuit", "rut", "nif"];

    /// <summary>One placeholder in a template: the column name and its <c>|</c> pipe string, the
    /// character range the braces span, and whether it sits between <c>"</c> quotes.</summary>
    public readonly record struct Placeholder(int Start, int End, string Name, string Pipes, bool InString)
    {
        /// <summary>The control variable rather than a row column — distinct by the leading
        /// <c>$</c>.</summary>
        public bool IsVariable => Name.StartsWith('$');
    }

    /// <summary>Every <c>{{name|pipe|pipe}}</c> in <paramref name="template"/>, in order, with the
    /// character range each placeholder spans (braces included) and whether the braces
    /// sit between <c>"</c> quotes. A backslash inside a string skips the next character, so
    /// <c>\"</c> is no boundary. The names and pipes are trimmed.</summary>
    /// <param name="template">The handlebar body, any text.</param>
    /// <returns>The placeholders in order; empty for a template of plain text.</returns>
    /// <exception cref="IntegrationConfigException">The template holds a <c>{{</c> that never
    /// closes.</exception>
    public static List<Placeholder> Find(string template)
    {
        List<Placeholder> found = [];
        bool inString = false;

        for (int i = 0; i < template.Length; i++)
        {
            char current = template[i];

            // A backslash is skipped only inside a string; outside one it is ordinary text. Quotes
            // inside braces never toggle inString, because i jumps past the placeholder.
            if (current == '\\' && inString)
                i++;
            else if (current == '"')
                inString = !inString;
            else if (current == '{' && i + 1 < template.Length && template[i + 1] == '{')
            {
                // The first "}}" closes, so "{{a}}}" leaves its last brace as text and "{{}}"
                // yields an empty name.
                int close = template.IndexOf("}}", i + 2, StringComparison.Ordinal);

                if (close < 0)
                    throw new IntegrationConfigException(Localizer.T("Postback template · unclosed placeholder: {{…}} was never completed"));

                string inner = template[(i + 2)..close];
                int pipe = inner.IndexOf('|');
                // End is exclusive. For "{{ $now | date }}" at 0 this gives Start 0, End 17, Name
                // "$now", Pipes "date". Only the first bar splits, so later bars stay in Pipes.
                found.Add(new(i, close + 2, (pipe < 0 ? inner : inner[..pipe]).Trim(), pipe < 0 ? "" : inner[(pipe + 1)..].Trim(), inString));
                // The loop's i++ then lands on close + 2, the first character after the closing
                // braces.
                i = close + 1;
            }
        }

        return found;
    }

    /// <summary>Checks every placeholder against the row's <paramref name="columns"/> or the
    /// <see cref="Variables"/>, every pipe against the transforms, and the body, with each
    /// placeholder replaced by a stand-in, as JSON.</summary>
    /// <param name="template">The handlebar body to check.</param>
    /// <param name="columns">The row's column names.</param>
    /// <returns>The template's problems; empty when all resolve. An unclosed placeholder is
    /// reported alone.</returns>
    public static List<string> Validate(string template, IReadOnlyCollection<string> columns)
    {
        List<string> problems = [];
        List<Placeholder> placeholders;

        try
        {
            placeholders = Find(template);
        }
        catch (IntegrationConfigException ex)
        {
            // An unclosed placeholder leaves no positions to substitute, so no further check runs.
            return [ex.Message];
        }

        // Column names match case-insensitively here. Render looks them up with the row
        // dictionary's own comparer.
        HashSet<string> names = new(columns, StringComparer.OrdinalIgnoreCase);
        StringBuilder shell = new();
        int copied = 0;

        foreach (var placeholder in placeholders)
        {
            if (!placeholder.IsVariable ? !names.Contains(placeholder.Name) : !Variables.Contains(placeholder.Name, StringComparer.OrdinalIgnoreCase))
                problems.Add(Localizer.T("Postback body · placeholder “{{{0}}}” does not name a column or variable", placeholder.Name));

            try
            {
                // Compiled only to surface errors; the steps are discarded.
                Compile(placeholder.Pipes);
            }
            catch (IntegrationConfigException ex)
            {
                problems.Add(Localizer.T("Postback body · pipes of “{{{0}}}” — {1}", placeholder.Name, ex.Message));
            }

            // Inside a string the placeholder becomes empty text and outside it becomes 0, so the
            // JSON check sees a value wherever a placeholder stood, e.g. {"n": {{n}}} is checked
            // as {"n": 0}.
            shell.Append(template, copied, placeholder.Start - copied)
                .Append(placeholder.InString ? "" : "0");
            copied = placeholder.End;
        }

        shell.Append(template, copied, template.Length - copied);

        try
        {
            using var _ = JsonDocument.Parse(shell.ToString());
        }
        catch (JsonException ex)
        {
            // LineNumber and BytePositionInLine are zero-based, hence the +1. They count bytes of
            // the substituted text, not the template, so after a placeholder or a non-ASCII
            // character the column differs from the template's.
            problems.Add(Localizer.T("Postback body · not valid JSON at {0}", $"{ex.LineNumber + 1}:{ex.BytePositionInLine + 1}"));
        }

        return problems;
    }

    /// <summary>Renders <paramref name="template"/> against <paramref name="row"/> into the UTF-8
    /// body bytes to send, each value run through its pipes.</summary>
    /// <param name="template">The handlebar body.</param>
    /// <param name="variables">The control variables' values; a missing key renders as no value.</param>
    /// <param name="row">Column name to value for this row; a missing column renders as no value.</param>
    /// <param name="context">The run's context for the transforms, <c>null</c> outside a run.</param>
    /// <returns>The rendered body, UTF-8.</returns>
    /// <exception cref="IntegrationConfigException">A placeholder is unclosed or a pipe is wrong.</exception>
    /// <exception cref="JsonException">The rendered body is not valid JSON.</exception>
    public static byte[] Render(string template, IReadOnlyDictionary<string, object?> variables, IDictionary<string, object?> row, TransformContext? context)
    {
        // Variables are keyed without the leading $, so the $now placeholder and this seed read
        // the same "now" entry. Every protection step in one body gets this seed, and it is null
        // when the entry is absent.
        object? seed = variables.TryGetValue("now", out var now) ? now : null;

        StringBuilder shell = new(template.Length + 64);
        int copied = 0;

        foreach (var placeholder in Find(template))
        {
            shell.Append(template, copied, placeholder.Start - copied);

            object? value = placeholder.IsVariable
                ? variables.TryGetValue(placeholder.Name[1..], out var current) ? current : null
                : row.TryGetValue(placeholder.Name, out var cell) ? cell : null;

            foreach (var step in Compile(placeholder.Pipes))
                value = step(value, context, seed);

            // Inside a string the template supplies the quotes, so only the encoded text goes in.
            // Outside a string the value is written as raw JSON, so a number stays a number.
            shell.Append(placeholder.InString ? Encoder.Encode(PostbackMessage.FormatValue(value)) : Json(value));
            copied = placeholder.End;
        }

        shell.Append(template, copied, template.Length - copied);
        var body = Encoding.UTF8.GetBytes(shell.ToString());

        // The parse only rejects a malformed body; the bytes are returned as built.
        using var _ = JsonDocument.Parse(body);
        return body;
    }

    /// <summary>One value, as its raw JSON, written by <see cref="PostbackMessage"/>.</summary>
    private static string Json(object? value)
    {
        var buffer = new ArrayBufferWriter<byte>(32);
        using var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = Encoder });
        PostbackMessage.WriteValue(json, value);
        json.Flush();
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>A new body: an entry for each of several control variables, followed by each
    /// column as a <c>"column": {{column}}</c> entry, comma-separated. Each column name is
    /// JSON-escaped in its key.</summary>
    /// <param name="columns">The row's column names, in order.</param>
    /// <returns>The handlebar body text.</returns>
    public static string Generate(IReadOnlyList<string> columns)
    {
        StringBuilder body = new("{");

        // These entries produce, for columns id and name:
        // {"$uuid":"{{$uuid}}",…,"$next":"{{$next}}", "id": {{id}}, "name": {{name}} }.
        foreach (string variable in (string[])["$uuid", "$date", "$seq", "$now", "$next"])
            body.Append($"\"{variable}\":\"{{{{{variable}}}}}\",");

        // With columns, the last variable's trailing comma separates it from the first column;
        // without any, it must go.
        if (columns.Count == 0) body.Length--;

        for (int i = 0; i < columns.Count; i++)
            body.Append(i == 0 ? " " : ", ").Append($"\"{Encoder.Encode(columns[i])}\": {{{{{columns[i]}}}}}");

        body.Append(columns.Count > 0 ? " }" : "}");
        return body.ToString();
    }

    /// <summary>The protection a column's name suggests: tax ids are masked, e-mails and phones
    /// obfuscated, credentials encoded; <c>null</c> when the name says nothing.</summary>
    /// <param name="column">The column name.</param>
    /// <returns>A pipe string, or <c>null</c> to leave the column bare.</returns>
    public static string? SuggestProtection(string column)
    {
        // Lowercasing and removing _ and - turn "CPF_Cliente" into "cpfcliente", which matches
        // "cpf" and yields "mask". Checks run in order and the first match wins.
        string name = column.ToLowerInvariant().Replace("_", "").Replace("-", "");

        if (TaxIdNames.Any(name.Contains))
            return "mask";

        if (name.Contains("email") || name.Contains("e-mail"))
            return "obfuscate:email";

        if (SecretNames.Any(name.Contains))
            return "encode:base64";

        if (PhoneNames.Any(name.Contains))
            return "obfuscate:phone";

        return null;
    }

    /// <summary>Gives every column placeholder that names no pipe the protection its column name
    /// suggests; placeholders with pipes and control variables are left untouched.</summary>
    /// <param name="template">The handlebar body as written.</param>
    /// <returns>The body with each suggested pipe appended inside its braces.</returns>
    public static string Protect(string template)
    {
        StringBuilder body = new(template.Length + 32);
        int copied = 0;

        foreach (var placeholder in Find(template))
        {
            // A skipped placeholder leaves copied where it was, so the next append or the final
            // one copies its original text unchanged.
            if (placeholder.IsVariable || placeholder.Pipes.Length > 0 || SuggestProtection(placeholder.Name) is not { } pipes)
                continue;

            body.Append(template, copied, placeholder.Start - copied)
                .Append("{{").Append(placeholder.Name).Append('|').Append(pipes).Append("}}");
            copied = placeholder.End;
        }

        return body.Append(template, copied, template.Length - copied).ToString();
    }

    /// <summary>Parses <paramref name="pipes"/> into the step chain rendering them: a protection
    /// segment into a step applying <see cref="ObfuscationMask"/>, everything else into the
    /// transforms' own compiled steps.</summary>
    /// <param name="pipes">The pipe string, segments between <c>|</c> bars.</param>
    /// <returns>The steps, in order; empty for an empty pipe string.</returns>
    /// <exception cref="IntegrationConfigException">A pipe's syntax or argument is wrong, or a
    /// protection segment's mode is not known.</exception>
    private static List<Pipe> Compile(string pipes)
    {
        List<Pipe> steps = [];

        foreach (string part in IntegrationTransforms.SplitTopLevel(pipes, '|'))
        {
            string segment = part.Trim();

            // Empty segments, as from "a||b" or a trailing bar, add no step.
            if (segment.Length == 0)
                continue;

            if (segment.Contains(':') && !segment.Contains('('))
            {
                // TryParse only checks the mode here. The step applies the raw segment text.
                if (!ObfuscationField.TryParse(segment, out var treatment, out _))
                    throw new IntegrationConfigException(Localizer.T("“{0}” is not a pipe here — a protection segment needs its mode (hash, encode, mask, obfuscate, redact, tokenize)", segment));

                steps.Add((value, _, seed) => ObfuscationMask.Apply(value, segment, seed));
            }
            else
                foreach (var transform in IntegrationTransforms.Compile(segment))
                    steps.Add((value, context, _) => transform(value, context ?? default));
        }

        return steps;
    }

    /// <summary>One pipe's step over the value.</summary>
    /// <param name="value">The value so far (the row's, or a prior step's result).</param>
    /// <param name="context">The run's context, <c>null</c> outside a run.</param>
    /// <param name="seed">The seed for the protection steps.</param>
    /// <returns>The step's result.</returns>
    private delegate object? Pipe(object? value, TransformContext? context, object? seed);
}
