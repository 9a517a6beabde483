namespace DorvaRo.Application.Services.Health;

/// <summary>Health messages (HL7 v2, FHIR, TISS) read as rows.</summary>
public static partial class HealthMessageSource
{
    /// <summary>Reported when the text's encoding could not decode some of its bytes.</summary>
    public const string LostCharactersProblem =
        "Some characters could not be decoded in the text's encoding and were replaced.";

    /// <summary>Adds the lost-characters problem once, when the text lost characters.</summary>
    public static void FlagLost(List<string> problems, bool lostCharacters)
    {
        if (lostCharacters && !problems.Contains(LostCharactersProblem)) problems.Add(LostCharactersProblem);
    }

    /// <summary>
    /// The message as a row: every populated field under "SEG-n" ("SEG(k)-n" for the k-th
    /// occurrence of a segment), its repetitions after the first as "SEG-n(r)", components as
    /// "SEG-n.c" and sub-components as "SEG-n.c.s", unescaped. A field holding separators also
    /// keeps its whole text under its own name. MSH-1 and MSH-2 are kept as typed.
    /// </summary>
    public static IEnumerable<Dictionary<string, object>> Flatten(Hl7Message message)
    {
        var row = new Dictionary<string, object>(StringComparer.Ordinal);
        var d = message.Delimiters;
        var occurrence = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var segment in message.Segments)
        {
            var rep = occurrence[segment.Name] = occurrence.GetValueOrDefault(segment.Name) + 1;
            var prefix = rep > 1 ? $"{segment.Name}({rep})" : segment.Name;
            for (var f = 1; f < segment.Fields.Length; f++)
            {
                var raw = segment.Fields[f];
                if (raw.Length == 0) continue;
                var key = $"{prefix}-{f}";
                if (segment.Name == "MSH" && f <= 2) { row[key] = raw; continue; }

                // A plain value is unescaped; a composite one keeps its text, with its parts below.
                row[key] = Plain(raw, d) ? message.Unescape(raw) : raw;
                var repetitions = raw.Split(d.Repetition);
                for (var r = 0; r < repetitions.Length; r++)
                {
                    var text = repetitions[r];
                    var repKey = r == 0 ? key : $"{key}({r + 1})";
                    if (r > 0 && text.Length > 0) row[repKey] = Plain(text, d) ? message.Unescape(text) : text;
                    if (text.IndexOf(d.Component) < 0 && text.IndexOf(d.SubComponent) < 0) continue;

                    var components = text.Split(d.Component);
                    for (var c = 0; c < components.Length; c++)
                    {
                        if (components[c].Length == 0) continue;
                        var componentKey = $"{repKey}.{c + 1}";
                        var subs = components[c].Split(d.SubComponent);
                        row[componentKey] = subs.Length == 1 ? message.Unescape(components[c]) : components[c];
                        if (subs.Length == 1) continue;
                        for (var s = 0; s < subs.Length; s++)
                            if (subs[s].Length > 0) row[$"{componentKey}.{s + 1}"] = message.Unescape(subs[s]);
                    }
                }
            }
        }
        yield return row;
    }

    private static bool Plain(string text, Hl7Delimiters d) =>
        text.IndexOf(d.Repetition) < 0 && text.IndexOf(d.Component) < 0 && text.IndexOf(d.SubComponent) < 0;
}
