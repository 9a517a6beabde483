using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Resources;

namespace DorvaRo.Application.Services.Health;

/// <summary>
/// A guide read off a TISS XML text, with the context of the elements around it
/// folded into its fields.
/// </summary>
public sealed class TissGuide
{
    public const string GuideField = "_guia";
    public const string RowPerProcedure = "procedimento";

    public string Type { get; }

    public string Version { get; }

    /// <summary>Field name to value, in document order: the context first,
    /// then this guide's own fields. Every value is the exact XML text.</summary>
    public Dictionary<string, object> Fields { get; }

    /// <summary>Problems found in the text the guide was read from.</summary>
    public List<string> Problems { get; }

    /// <summary>Why the text could not be read as guides, `None` otherwise.</summary>
    public Hl7Unreadable Unreadable { get; }

    /// <summary>The guide as an element, `null` in the guide that stands for
    /// an unreadable text.</summary>
    internal XElement? Element { get; }

    /// <summary>The fields the enclosing elements carry.</summary>
    internal Dictionary<string, object> Context { get; }

    private TissGuide(string type, string version,
        Dictionary<string, object> context, List<string> problems,
        Hl7Unreadable unreadable, XElement? element)
    {
        Context = context;
        // Each guide gets its own copy, so its fields never write into the context dictionary that
        // all guides of the text share. A guide's own field overwrites a context entry of the same
        // path.
        Fields = new Dictionary<string, object>(context, StringComparer.Ordinal);
        if (element is not null)
            CollectFields(element, "", Fields, _ => false);
        Type = type;
        Version = version;
        Problems = problems;
        Unreadable = unreadable;
        Element = element;
    }

    /// <summary>The one guide returned for a text that holds no guides.</summary>
    private static TissGuide NotTiss(string text) => new(
        type: "", version: "", new Dictionary<string, object>(),
        [text], Hl7Unreadable.NotTiss, element: null);

    /// <summary>
    /// codigoPunAssessoria counts as a row only directly under item within itensAssessoria.
    /// </summary>
    private static bool IsProcedureRow(XElement e) =>
        e.Name.LocalName is RowPerProcedure or "procedimentosExecutados" ||
        (e.Name.LocalName == "codigoPunAssessoria" &&
         e.Parent?.Name.LocalName == "item" &&
         e.Parent.Parent?.Name.LocalName == "itensAssessoria");

    /// <summary>Every guide in a text. The header's fields and the leaf fields
    /// of every element enclosing a message join the context each guide reads.</summary>
    public static List<TissGuide> ParseAll(string text)
    {
        // A leading BOM or whitespace would otherwise fail the '<' test below.
        var stripped = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '\v');

        // Empty or blank text yields no guides at all, not a not-TISS guide.
        if (stripped.Length == 0) return [];
        if (stripped[0] is not '<')
        {
            return
            [
                NotTiss((stripped.StartsWith("MSH", StringComparison.Ordinal)
                    ? Hl7Unreadable.Hl7InsteadOfFhir
                    : Hl7Unreadable.NotTiss).Label())
            ];
        }

        XElement root;
        var problems = new List<string>();
        try { root = XDocument.Parse(stripped).Root!; }
        catch (XmlException malformed)
        {
            // A text may hold several top-level elements: it is wrapped and
            // its first element is read.
            try
            {
                // An XML declaration cannot appear inside the wrapper, so everything up to its
                // closing "?>" is dropped first.
                var own = stripped.StartsWith("<?xml", StringComparison.Ordinal)
                    ? stripped[(stripped.IndexOf("?>", StringComparison.Ordinal) + 2)..]
                    : stripped;
                // Wrapping lets a text with several top-level elements parse, and only the first
                // of them is kept. If the wrapper holds no element, the original exception is
                // rethrown, and the catch below turns it into a not-TISS guide.
                root = XDocument.Parse($"<guide>{own}</guide>").Root!.Elements().FirstOrDefault()
                    ?? throw malformed;
                problems.Add(Hl7Unreadable.MalformedXml.Label());
            }
            catch (XmlException)
            {
                // The position reported is that of the first parse failure, not the one in the
                // wrapped text.
                return [NotTiss($"text is not XML (line {malformed.LineNumber}, column {malformed.LinePosition})")];
            }
        }

        var messages = root.DescendantsAndSelf()
            .Where(e => e.Name.LocalName == LocalizedStrings.aiY()).ToList();
        List<XElement> guides;
        if (messages.Count > 0)
            guides = messages.SelectMany(m => m.Elements()).ToList();
        else if (root.Name.LocalName.StartsWith("mens", StringComparison.Ordinal))
            guides = [root];
        else
            guides = [];

        if (guides.Count == 0)
        {
            var text1 = root.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == LocalizedStrings.aiy())?.Value;
            return
            [
                NotTiss(root.Name.LocalName == "ESF"
                    ? "ESF: " + (text1 ?? "") + LocalizedStrings.TM()
                    : LocalizedStrings.TL() + root.Name.LocalName + " in HL7"),
            ];
        }

        var cabecalho = root.Elements().FirstOrDefault(e => e.Name.LocalName == "cabecalho");
        string version = cabecalho?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "versao" || e.Name.LocalName == LocalizedStrings.aiz())
            ?.Value.Trim() ?? "";
        // A missing header and a blank version are reported as different problems.
        if (cabecalho is null)
            problems.Add(Hl7Unreadable.VersionNotSaid.Label());
        else if (version.Length == 0)
            problems.Add(Hl7Unreadable.VersionBlank.Label());

        if (root.Name.LocalName == "ESF") CheckBackup(root, problems);

        var context = new Dictionary<string, object>(StringComparer.Ordinal);
        if (cabecalho is not null) CollectFields(cabecalho, "cabecalho", context, _ => false);

        // Ancestors of a message below the root carry context; a later value
        // overwrites an earlier one.
        foreach (var mensagem in messages)
            foreach (var pai in mensagem.Ancestors().TakeWhile(e => e != root))
                foreach (var filho in pai.Elements().Where(e => !e.HasElements))
                    context[pai.Name.LocalName + "." + filho.Name.LocalName] = filho.Value;

        // Every guide gets a copy of the problems list but the same context instance.
        return guides.Select(e => new TissGuide(
            e.Name.LocalName, version, context,
            problems.ToList(), Hl7Unreadable.None, e)).ToList();
    }

    /// <summary>The leaf texts of an ESF outside its epilogue must answer the
    /// digest the epilogue carries.</summary>
    private static void CheckBackup(XElement esf, List<string> problems)
    {
        var epilogo = esf.Elements().FirstOrDefault(e => e.Name.LocalName == "epilogo");
        var hash = epilogo?.Elements().FirstOrDefault(e => e.Name.LocalName == "hash")
            ?.Value.Trim();
        if (string.IsNullOrEmpty(hash))
        {
            problems.Add(Hl7Unreadable.BackupNoDigest.Label());
            return;
        }
        // The leaf texts are joined in document order with no separator, leaving out the epilogue
        // and everything under it.
        var data = string.Concat(esf.Descendants()
            .Where(e => !e.HasElements && !e.AncestorsAndSelf().Contains(epilogo))
            .Select(e => e.Value));
        var own = Convert.ToHexStringLower(MD5.HashData(Encoding.Latin1.GetBytes(data)));
        // The comparison ignores case, so a digest written in upper-case hex still matches.
        if (!string.Equals(own, hash, StringComparison.OrdinalIgnoreCase))
            problems.Add(Hl7Unreadable.BackupBadDigest.Label());
    }

    /// <summary>Every leaf element's text of a piece, named by its path from
    /// the piece's root; repeated names are numbered.</summary>
    private static void CollectFields(XElement element, string prefix,
        Dictionary<string, object> row, Func<XElement, bool> prune)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var child in element.Elements())
        {
            if (prune(child)) continue;
            var name = child.Name.LocalName;
            // The first occurrence of a name keeps it bare. The second gets "(2" followed by the
            // closing text, and so on. Counts are kept per parent element.
            var count = counts[name] = counts.GetValueOrDefault(name) + 1;
            var head = prefix.Length == 0 ? "" : prefix + ".";
            var tail = count == 1 ? name : name + "(" + count + LocalizedStrings.bg();
            var path = head + tail;
            // An element with children adds only its leaves, never a field of its own.
            if (child.HasElements) CollectFields(child, path, row, prune);
            else row[path] = child.Value;
        }
    }

    /// <summary>The rows of a text: one per guide, or one per procedure of
    /// each guide when `rowPer` is `RowPerProcedure`.</summary>
    public static IEnumerable<Dictionary<string, object>> Rows(string text, string rowPer,
        bool lostCharacters = false)
    {
        var perProcedure = rowPer == RowPerProcedure;
        // The checksum is taken once over the whole text, so every row of that text carries the
        // same value.
        var checksum = Checksum.Sum(Helpers.Encode(text, "Latin-1"));
        foreach (var guide in ParseAll(text))
        {
            var fields = guide.Fields;
            if (!perProcedure)
            {
                yield return Row(guide, fields, checksum, null);
                continue;
            }
            // Numbering restarts at 1 for each guide. A guide with no procedure rows, or with no
            // element, yields no rows in this mode.
            long item = 0;
            var procedures = guide.Element?.Descendants().Where(IsProcedureRow).ToList()
                ?? new List<XElement>();
            foreach (var procedure in procedures)
                yield return Row(guide, fields, checksum, ++item);
        }
    }

    /// <summary>Fields with the row's own columns on top.</summary>
    private static Dictionary<string, object> Row(TissGuide guide,
        Dictionary<string, object> fields, long checksum, long? item)
    {
        // These columns overwrite any collected field of the same name.
        var row = new Dictionary<string, object>(fields, StringComparer.Ordinal)
        {
            ["tipoGuia"] = guide.Type,
            ["checksum"] = checksum,
            ["problemasGuia"] = string.Join("; ", guide.Problems)
        };
        if (item.HasValue)
            row["item"] = item;
        return row;
    }

    public override string ToString() => $"{Type} (v{Version}{LocalizedStrings.bg()}";
}
