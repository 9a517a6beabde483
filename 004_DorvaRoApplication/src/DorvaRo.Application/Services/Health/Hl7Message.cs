using DorvaRo.Application.Services.Health;
using Resources;
using System.Text;

namespace DorvaRo.Application.Services.Health;

/// <summary>
/// HL7 v2 message decomposition: pure text -> segments of fields.
///
/// Per text we handle:
///   - the field separator and encoding characters declared in MSH-1/2
///   - batch transport: FHS/FTS file and BHS/BTS batch segments are skipped
///   - multiple messages per file, each starting at an MSH line
///   - escaped values (\F\ \S\ \R\ \T\ \E\ \X41\ \.br\)
///   - mixed \n / \r\n newlines
/// Text wrapped in {..} (Mirth) or &lt;..&gt; (MLLP) is reported, not parsed.
/// </summary>
public sealed class Hl7Message
{
    private static readonly string[] BatchSegments = { "FHS", "BHS", "FTS", "BTS" };
    public Hl7Delimiters Delimiters { get; }
    public IReadOnlyList<Hl7Segment> Segments { get; }
    public List<string> Problems { get; }
    public Hl7Unreadable Unreadable { get; }

    private Hl7Message(Hl7Delimiters delimiters, List<Hl7Segment> segments,
        List<string> problems, Hl7Unreadable unreadable = Hl7Unreadable.None)
    {
        Delimiters = delimiters;
        Segments = segments;
        Problems = problems;
        Unreadable = unreadable;
    }

    public string? MessageType => Field("MSH", 9);
    public string? ControlId => Field("MSH", 10);
    public string? Version => Field("MSH", 12);

    /// <summary>First segment whose name matches, field N as typed (or null).</summary>
    public string? Field(string segment, int n)
    {
        var seg = Segments.FirstOrDefault(s => s.Name == segment);
        // n counts from the segment name at 0. It must be non-negative when the segment exists.
        // Empty fields read as null, as do fields past the end.
        return seg is null || n >= seg.Fields.Length || seg.Fields[n].Length == 0
            ? null
            : seg.Fields[n];
    }

    /// <summary>Every message in a text, in file order. Text wrapped in
    /// `{..}` (Mirth) or `<..>` (MLLP) yields a single unreadable message.</summary>
    public static IEnumerable<Hl7Message> ParseAll(string text)
    {
        // This trimmed copy is only used to detect wrapping. The split below works on the
        // untrimmed text.
        var s = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '\u000B');
        // This always yields a single NotHl7 message and then stops.
        while (s.Length > 0 && (s[0] == '<' || s[0] == '{'))
        {
            yield return new Hl7Message(Hl7Delimiters.Default, [],
                ["The text appears to contain no HL7 — it is wrapped in "
                 + (s[0] == '{' ? "{…} (Mirth braces" : "<…> (MLLP framing")
                 + " chars) around a non-HL7 payload."],
                Hl7Unreadable.NotHl7);
            yield break;
        }

        // Form feeds and CR end lines just like LF.
        var flat = text.Replace("\u000C", "\n").Replace("\r", "\n");

        // Each MSH line starts a new message; batch segments are skipped.
        var lines = flat.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var current = new List<string>();
        foreach (var line in lines)
        {
            var t = line.TrimStart('\uFEFF', ' ', '\t');
            // This is a prefix match, so any line beginning with one of these four names is
            // dropped.
            if (t.Length == 0 || BatchSegments.Any(b => t.StartsWith(b, StringComparison.Ordinal)))
            {
                continue; // batch headers constrain, they don't record
            }
            // Lines before the first MSH form their own message. Parse then reports that its first
            // segment is not MSH.
            if (t.StartsWith("MSH", StringComparison.Ordinal) && current.Count > 0)
            {
                yield return Parse(current);
                current = [];
            }
            current.Add(t);
        }

        if (current.Count > 0)
        {
            yield return Parse(current);
        }
    }

    /// <summary>An always-returned message: garbage in, a message carrying
    /// problems out.</summary>
    public static Hl7Message Parse(string text)
        => ParseAll(text).FirstOrDefault()
           ?? new Hl7Message(Hl7Delimiters.Default, [],
               ["No HL7 content — the text did not declare an MSH segment."],
               Hl7Unreadable.None);

    /// <summary>
    /// lines must be non-empty. ParseAll only passes lists holding at least one line.
    /// </summary>
    private static Hl7Message Parse(List<string> lines)
    {
        var problems = new List<string>();
        var delim = Hl7Delimiters.Default;

        // MSH is the only segment that declares its own field separator.
        var msh = lines[0];
        if (msh.StartsWith("MSH", StringComparison.Ordinal) && msh.Length >= 4)
        {
            var fs = msh[3];
            // MSH-2 ends at the next field separator.
            int stop = msh.IndexOf(fs, 4);
            // MSH-2 runs to the next field separator or, if there is none, to the end of the line.
            // With "MSH|" it is empty and all four defaults are filled in below.
            var enc = stop < 0 ? msh[4..] : msh[4..stop];
            // A fifth encoding character is accepted but not checked or used. Only the first four
            // must be separator characters distinct from the field separator.
            if (!IsSeparatorChar(fs) || enc.Length > 5
                || enc.Take(4).Any(c => !IsSeparatorChar(c) || c == fs))
            {
                // Without usable delimiters only the segment names are kept.
                return new Hl7Message(delim,
                    lines.Select(line =>
                    {
                        // Names are cut to three characters and are not otherwise checked.
                        var name = line.Length > 3 ? line[..3] : line;
                        return new Hl7Segment(name, new[] { name });
                    }).ToList(),
                    ["MSH-2 is missing or not a valid encoding group " +
                     "(^~\\&); the standard separators were assumed."],
                    Hl7Unreadable.NoFieldSeparator);
            }

            char CharAtOrDefault(int index, char fallback)
                => index < enc.Length ? enc[index] : fallback;

            if (enc.Length < 4)
            {
                problems.Add("MSH-2 is missing entries; the standard " +
                             "fill-in (^~\\&) was applied for those.");
            }
            delim = new Hl7Delimiters(fs, CharAtOrDefault(0, '^'), CharAtOrDefault(1, '~'),
                                      CharAtOrDefault(2, '\\'), CharAtOrDefault(3, '&'));
        }
        else
        {
            problems.Add("The first segment is not MSH - cannot delimit HL7 " +
                         "(no self-declared separators).");
        }

        var segments = new List<Hl7Segment>(lines.Count);
        var bad = new List<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            // If the first line was not MSH, the default delimiters are used for every line.
            var parts = lines[i].Split(delim.Field);
            var name = parts[0];

            // A segment id is three upper-case letters or digits.
            if (name.Length != 3 || !name.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)))
            {
                // The line number is 1-based within this message, not the whole file.
                bad.Add(i + 1);
            }

            // MSH puts its field separator in field 1, not after it.
            string[] flds;
            if (name == "MSH")
            {
                // This shifts the fields so each index equals the HL7 field number. For
                // "MSH|^~\&|A", the fields are ["MSH", "|", "^~\&", "A"], so Fields[9] is MSH-9.
                flds = new string[parts.Length + 1];
                flds[0] = name;
                flds[1] = delim.Field.ToString();
                Array.Copy(parts, 1, flds, 2, parts.Length - 1);
            }
            else
            {
                flds = parts;
            }

            segments.Add(new Hl7Segment(name, flds));
        }

        if (bad.Count > 0)
        {
            // At most ten line numbers are listed. With 13 bad lines the message ends "(+3)".
            problems.Add($"Line{(bad.Count > 1 ? LocalizedStrings.mA() : "")}{LocalizedStrings.Cm()}" +
                         $"{string.Join(", ", bad.Take(10))}" +
                         $"{(bad.Count > 10 ? $" (+{bad.Count - 10})" : "")}: " +
                         $"the field separator appears inside " +
                         $"a segment id — X12-style stats on HL7.");
        }

        var msh2 = segments.FirstOrDefault(s => s.Name == "MSH");
        if (msh2 is not null)
        {
            if (msh2.Fields.Length <= 9 || msh2.Fields[9].Length == 0)
            {
                problems.Add("MSH-9 (MESSAGE-TYPE) is required.");
            }
            if (msh2.Fields.Length <= 10 || msh2.Fields[10].Length == 0)
            {
                problems.Add(LocalizedStrings.sV());
            }
        }

        return new Hl7Message(delim, segments, problems);
    }

    public string Unescape(string value)
    {
        var esc = Delimiters.Escape;
        // When there is no escape character, the same string instance is returned.
        if (value.IndexOf(esc) < 0)
        {
            return value;
        }

        // Unknown escape sequences are dropped.
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // An escape character with no closing escape is copied as is.
            var end = value[i] == esc ? value.IndexOf(esc, i + 1) : -1;
            if (end < 0)
            {
                sb.Append(value[i]);
                continue;
            }

            switch (value[(i + 1)..end])
            {
                case "F": sb.Append(Delimiters.Field); break;
                case "S": sb.Append(Delimiters.Component); break;
                case "T": sb.Append(Delimiters.SubComponent); break;
                case "R": sb.Append(Delimiters.Repetition); break;
                case "E": sb.Append(esc); break;
                // ".br" is the line break escape.
                case ".br": sb.Append('\n'); break;
                default:
                    var hex = value[(i + 1)..end];
                    if (hex == LocalizedStrings.sW())
                    {
                        sb.Append('\n');
                    }
                    else if (hex.Length > 1 && hex[0] == 'X'
                        && hex.Length % 2 == 1
                        && hex[1..].All(char.IsAsciiHexDigit))
                    {
                        // \X41\, one or more bytes.
                        for (var j = 1; j < hex.Length; j += 2)
                        {
                            // Each pair of hex digits becomes one char from 0 to 255, so "\X4142\"
                            // yields "AB".
                            sb.Append((char)Convert.ToByte(hex.Substring(j, 2), 16));
                        }
                    }
                    else if (hex.Length == 0)
                    {
                        // Two adjacent escape characters are kept as typed.
                        sb.Append(esc).Append(esc);
                    }

                    break;
            }

            // This jumps to the closing escape, and the loop increment moves past it.
            i = end;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Any character that is neither a letter, a digit nor whitespace counts as a separator,
    /// including control characters.
    /// </summary>
    internal static bool IsSeparatorChar(char c)
        => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c);
}
