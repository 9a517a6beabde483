using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using ApiCompatibility;

namespace DorvaRo.Application.Services.Health;

/// <summary>
/// One FHIR resource read from JSON or XML, with the release it was judged to be
/// written for and the problems found in it.
/// </summary>
public sealed class FhirResource
{
    /// <summary>The resource namespace every HL7 FHIR XML resource element carries.</summary>
    public const string Namespace = "http://hl7.org/fhir";

    /// <summary>
    /// The releases the parser can claim for a resource, in the order that breaks a tie.
    /// </summary>
    public static IReadOnlyList<string> Versions => NameResolver.Versions;

    /// <summary>
    /// The listed release that <paramref name="version"/> names, trimmed and matched
    /// case-blind, or the empty text when it names none.
    /// </summary>
    public static string Fixed(string version) =>
            NameResolver.Versions.FirstOrDefault(r => string.Equals(r, version?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? Resource.Empty;

    /// <summary>A resource that could not be read, carrying only the message that says why.</summary>
    private static FhirResource NotReadable(string message, Hl7Unreadable unreadable = Hl7Unreadable.NotFhir) => new(
        Resource.Empty,
        new JsonObject(),
        [message],
        unreadable);

    public string ResourceType { get; }
    public JsonObject Node { get; }
    public List<string> Problems { get; }

    /// <summary>
    /// The release settled on for this resource; several candidates are joined by "/".
    /// </summary>
    public string Version { get; private set; }

    /// <summary>
    /// Why <see cref="Version"/> was chosen: what in the resource pointed to it, or that
    /// the uploader declared it.
    /// </summary>
    public string VersionReason { get; private set; }

    /// <summary>
    /// Why this resource could not be read — <see cref="Hl7Unreadable.None"/> when it was.
    /// </summary>
    public Hl7Unreadable Unreadable { get; }

    private FhirResource(string type, JsonObject node, List<string> problems,
                         Hl7Unreadable unreadable = Hl7Unreadable.None, string version = null)
    {
        ResourceType = type;
        Node = node;
        Problems = problems;
        Unreadable = unreadable;

        if (unreadable is not Hl7Unreadable.None) { VersionReason = Version = Resource.Empty; return; }

        (var byType, var selected) = Classify(type, node);
        var declared = Fixed(version);
        if (declared.Length == 0) { Version = byType; VersionReason = selected; return; }

        Version = declared;
        VersionReason = Resource.Uploader + selected + Resource.Close;
        if (!byType.Split('/').Contains(declared))
            Problems.Add($"{Resource.DeclaredVersion}{declared}{Resource.ButContentSays}{selected}{Resource.Open}{byType}{Resource.Close}");
    }

    /// <summary>
    /// Split one text into resource objects. A <c>Bundle</c> yields one per entry; a
    /// bundle without readable entries is kept as itself, with a problem.
    /// </summary>
    /// <remarks>
    /// XML is detected by the first character. When the text is not one JSON document,
    /// each line is read as a resource of its own.
    /// </remarks>
    public static List<FhirResource> ParseAll(string text, string version = null, FhirBatchVersion batch = null)
    {
        var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '\u000B');
        if (trimmed.Length == 0) return [];
        if (trimmed[0] == '<') return Xml(trimmed, version, batch);
        if (trimmed[0] != '{') return [trimmed.StartsWith(Xsd.Namespace, StringComparison.Ordinal)
            ? NotReadable(Resource.NotFhirMessage, Hl7Unreadable.Hl7InsteadOfFhir)
            : NotReadable(Resource.NotJsonOrXml)];

        var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        try { return Batch(Of(JsonNode.Parse(trimmed, null, options), version), batch); }
        catch (JsonException cause)
        {
            var lines = trimmed.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (lines.Length < 2) return [NotReadable(Resource.Hl7v2Message + Location(cause), Hl7Unreadable.NotFhir)];

            var rows = new List<FhirResource>();
            for (var i = 0; i < lines.Length; i++)
            {
                try { rows.AddRange(Of(JsonNode.Parse(lines[i], null, options), version)); }
                catch (JsonException reason) { rows.Add(NotReadable($"{Resource.LinePrefix}{i + 1}{Resource.LineSeparator}{Location(reason)}", Hl7Unreadable.NotFhir)); }
            }
            return Batch(rows, batch);
        }
    }

    /// <summary>Report the first resource that has a single version to the batch.</summary>
    private static List<FhirResource> Batch(List<FhirResource> rows, FhirBatchVersion batch)
    {
        if (batch is null) return rows;
        var first = rows.FirstOrDefault(r => r.Version.Length > 0 && !r.Version.Contains('/'));
        if (first is not null) batch.Learn(first.Version);
        return rows;
    }

    /// <summary>
    /// Reads the texts in order until one of them settles the batch's version.
    /// </summary>
    public static FhirBatchVersion Scan(IEnumerable<string> texts)
    {
        var batch = new FhirBatchVersion();
        foreach (var text in texts)
        {
            ParseAll(text, null, batch);
            if (batch.Version != null) break;
        }
        return batch;
    }

    /// <summary>
    /// Where parsing stopped, by line and byte position, when the exception knows it.
    /// </summary>
    private static string Location(JsonException cause) =>
            cause.LineNumber is long line
                    ? $"{Resource.LinePrefix}{line + 1}{Resource.PositionPrefix}{cause.BytePositionInLine + 1}"
                    : Resource.OneJsonDocument;

    /// <summary>JSON that is not a resource ends here as an unreadable one.</summary>
    private static List<FhirResource> Of(JsonNode node, string version)
    {
        if (node is not JsonObject obj) return [NotReadable(Resource.NotAnObject, Hl7Unreadable.NotFhir)];

        var type = obj[FhirBody.ResourceType] is JsonNode declared && declared.GetValueKind() == JsonValueKind.String
                ? obj[FhirBody.ResourceType].GetValue<string>()
                : Resource.Empty;

        if (type.Length == 0) return [NotReadable(Resource.LacksResourceType, Hl7Unreadable.NotFhir)];
        if (type != FhirResourceTypes.Bundle) return [new(type, obj, [], Hl7Unreadable.None, version)];

        var resources = new List<FhirResource>();
        var entries = obj[FhirResourceTypes.Entry] as JsonArray ?? new JsonArray();
        for (var i = 0; i < entries.Count; i++)
        {
            // Only an element carrying a string resourceType is a resource.
            if ((entries[i] as JsonObject)?[FhirResourceTypes.Resource] is JsonObject inner
                    && inner[FhirBody.ResourceType] is JsonNode nt && nt.GetValueKind() == JsonValueKind.String)
                resources.AddRange(Of(inner, version));
            else if ((entries[i] as JsonObject)?[FhirResourceTypes.Resource] is not null)
                resources.Add(NotReadable($"{Resource.EntryPrefix}{i + 1}{Resource.EntryNotResource}", Hl7Unreadable.NotFhir));
        }
        if (resources.Count == 0)
            resources.Add(new(FhirResourceTypes.Bundle, obj, [Resource.BundleNoResources], Hl7Unreadable.None, version));
        return resources;
    }

    /// <summary>
    /// An XML resource, read with the declared release, or else with the release its
    /// structure fits best.
    /// </summary>
    private static List<FhirResource> Xml(string text, string version, FhirBatchVersion batch)
    {
        XElement root;
        try { root = XDocument.Parse(text).Root; }
        catch (System.Xml.XmlException cause)
        { return [NotReadable($"{Resource.XmlLinePrefix}{cause.LineNumber}{Resource.PositionPrefix}{cause.LinePosition}", Hl7Unreadable.NotFhir)]; }

        if (root.Name.NamespaceName != Namespace)
                return [NotReadable(root.Name.LocalName == FhirResourceTypes.Hl7V2Xml ? Resource.Hl7v2Xml : Resource.NotFhirXml, Hl7Unreadable.NotFhir)];
        var declared = Fixed(version);
        if (declared.Length > 0) return Of(Xml(root, declared), version);

        var ranking = Ranking(root);
        var best = ranking[0];
        string note;
        if (ranking.Count == 1) note = Resource.FailsOldestMessage + best;
        else if (batch?.Version is string learned && ranking.Contains(learned))
        {
            best = learned;
            note = Resource.FailsEarlierMessage + string.Join(Resource.VersionListSeparator, ranking) + Resource.ButNothingFailsBatchMessage + learned;
        }
        else note = Resource.Empty;

        var resources = Of(Xml(root, best), version);

        // When every resource read this way still points to the newest release, that
        // release is taken.
        if (note.Length == 0 && best != Resource.NewestVersion && resources.Count > 0 && resources.All(r => r.Version == Resource.NewestVersion))
        {
            resources = Of(Xml(root, Resource.NewestVersion), version); best = Resource.NewestVersion; note = Resource.TakenOnNoProblem;
        }
        if (note.Length > 0)
        {
            batch?.Learn(best);
            foreach (var resource in resources.Where(r => r.Version.Contains('/') && r.Version.Split('/').Contains(best)))
            { resource.Version = best; resource.VersionReason = note; }
        }
        return resources;
    }

    /// <summary>
    /// The releases with the lowest score for the element, in the version list's order.
    /// </summary>
    private static List<string> Ranking(XElement root)
    {
        var counts = NameResolver.Versions.Select(v => (v, Score(root, root.Name.LocalName, v))).ToList();
        var min = counts.Min(m => m.Item2);
        return counts.Where(m => m.Item2 == min).Select(m => m.v).ToList();
    }

    /// <summary>
    /// Whether an XML text still needs the batch's version: its structure fits several
    /// releases and they read it into different columns.
    /// </summary>
    public static bool NeedsBatch(string text, FhirBatchVersion batch)
    {
        if (batch.Version != null || batch.Exhausted) return false;
        var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n', '\u000B');
        if (trimmed.Length == 0 || trimmed[0] != '<') return false;
        XElement root;
        try { root = XDocument.Parse(trimmed).Root; }
        catch (System.Xml.XmlException) { return false; }
        if (root.Name.NamespaceName != Namespace) return false;

        var ranking = Ranking(root);
        if (ranking.Count == 1) { batch.Learn(ranking[0]); return false; }

        var first = Of(Xml(root, ranking[0]), null);
        if (first.Count > 0 && first.All(r => r.Version == Resource.NewestVersion))
        { batch.Learn(Resource.NewestVersion); return false; }
        var keys = JoinFlatKeys(first);
        return ranking.Skip(1).Any(v => JoinFlatKeys(Of(Xml(root, v), null)) != keys);
    }

    /// <summary>The column signature of a resource set.</summary>
    internal static string JoinFlatKeys(List<FhirResource> resources) =>
            string.Join(Resource.ColumnSeparator, resources.SelectMany(r => r.Flatten().Keys));

    /// <summary>How badly an element's children fit a release, summed over the whole tree.</summary>
    private static int Score(XElement element, string name, string version)
    {
        var counts = 0;
        foreach (var member in element.Elements().Where(e => e.Name.NamespaceName == Namespace).GroupBy(e => e.Name.LocalName))
        {
            var child = NameResolver.ResolveQualifiedName(name, member.Key, version);
            counts += NameResolver.ScoreCandidate(child, member.Count(), version);
            foreach (var occurrence in member)
                // An occurrence that holds only one capitalised element without
                // attributes is scored as that element.
                {
                    var kids = occurrence.Elements().ToList();
                    counts += kids.Count == 1 && char.IsAsciiLetterUpper(kids[0].Name.LocalName[0]) && !occurrence.HasAttributes
                            ? Score(kids[0], kids[0].Name.LocalName, version) : Score(occurrence, child, version);
                }
        }
        return counts;
    }

    /// <summary>A resource element as a JSON object, read with the given release.</summary>
    private static JsonObject Xml(XElement element, string version)
    {
        var node = new JsonObject { [FhirBody.ResourceType] = element.Name.LocalName };
        Fill(node, element, element.Name.LocalName, version);
        return node;
    }

    private static void Fill(JsonObject node, XElement element, string name, string version)
    {
        foreach (var attribute in element.Attributes())
            if (!attribute.IsNamespaceDeclaration && attribute.Name.LocalName != FhirBody.ValueAttribute)
                    node[attribute.Name.LocalName] = attribute.Value;

        // Repeated occurrences, or a name the release lists, become an array.
        foreach (var member in element.Elements().GroupBy(e => e.Name.LocalName))
        {
            var child = NameResolver.ResolveQualifiedName(name, member.Key, version);
            var list = member.Count() > 1 || NameResolver.IsListed(child, version);
            if (member.All(e => HoldsValue(e, child, version)))
            {
                // A primitive keeps its value under its own name and its extensions
                // under the prefixed name.
                var values = member.Select(e => (JsonNode)e.Attribute(FhirBody.ValueAttribute)?.Value).ToList();
                if (values.Any(v => v is not null))
                    node[member.Key] = list ? new JsonArray([.. values]) : values[0];

                var objects = member.Select(e => ExtensionsOf(e, version)).ToList();
                if (objects.Any(o => o is not null))
                    node[FhirBody.PrimitiveExtensionPrefix + member.Key] = list ? new JsonArray([.. objects]) : objects[0];
                continue;
            }

            var xml = member.Select(e => Xml(e, child, version)).ToList();
            node[member.Key] = list ? new JsonArray([.. xml]) : xml[0];
        }
    }

    /// <summary>
    /// A FHIR element that carries a value attribute, or that holds only extensions
    /// and is not of a known type, is a primitive.
    /// </summary>
    private static bool HoldsValue(XElement element, string name, string version) =>
            element.Name.NamespaceName == Namespace
            && (element.Attribute(FhirBody.ValueAttribute) is not null
                || element.Elements().Any() && element.Elements().All(e => e.Name.LocalName == FhirExtension.Extension)
                   && !NameResolver.IsKnownType(name, version));

    private static JsonObject ExtensionsOf(XElement element, string version)
    {
        var text = element.Attribute(FhirExtension.Url)?.Value;
        var nested = element.Elements().Where(e => e.Name.LocalName == FhirExtension.Extension)
                .Select(e => Xml(e, FhirResourceTypes.Extension, version)).ToList();
        if (text is null && nested.Count == 0) return null;

        var extension = new JsonObject();
        if (text is not null) extension[FhirExtension.Url] = text;
        if (nested.Count > 0) extension[FhirExtension.Extension] = new JsonArray([.. nested]);
        return extension;
    }

    private static JsonNode Xml(XElement element, string name, string version)
    {
        // Markup outside the FHIR namespace with the narrative's name is kept as its
        // XML text.
        if (element.Name.LocalName == FhirBody.Narrative && element.Name.NamespaceName != Namespace)
                return element.ToString(SaveOptions.DisableFormatting);
        var children = element.Elements().ToList();
        if (children.Count == 1 && char.IsAsciiLetterUpper(children[0].Name.LocalName[0]) && !element.HasAttributes)
                return Xml(children[0], version);
        var value = element.Attribute(FhirBody.ValueAttribute)?.Value;
        if (children.Count == 0 && element.Attributes().All(a => a.IsNamespaceDeclaration || a.Name.LocalName == FhirBody.ValueAttribute))
                return value is null ? null : value;

        var node = new JsonObject();
        if (value is not null) node[FhirBody.ValueAttribute] = value;
        Fill(node, element, name, version);
        return node;
    }

    /// <summary>The resource as one row — nested names joined by a separator, array items indexed from one.</summary>
    public Dictionary<string, object> Flatten()
    {
        var row = new Dictionary<string, object>(StringComparer.Ordinal);
        Walk(row, Resource.Empty, Node);
        return row;
    }

    /// <summary>One node, flattened into the row under <paramref name="name"/>.</summary>
    private static void Walk(Dictionary<string, object> row, string name, JsonNode node)
    {
        if (node is JsonObject obj)
        {
            foreach ((string property, JsonNode child) in obj)
            {
                var column = name.Length == 0 ? property : name + Resource.NestedSeparator + property;
                if (RawKeys.Contains(property) || property.StartsWith('_')) { if (child is not null) row[column] = child.ToJsonString(); }
                else Walk(row, column, child);
            }
        }
        else if (node is JsonArray arr) for (var i = 0; i < arr.Count; i++) Walk(row, $"{name}{Resource.IndexOpen}{i + 1}{Resource.Close}", arr[i]);
        else if (node is JsonValue scalar)
        {
            row[name] = scalar.GetValueKind() switch
            {
                JsonValueKind.String => scalar.GetValue<string>(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => scalar.TryGetValue<long>(out var l) ? l
                        : scalar.TryGetValue<decimal>(out var d) ? d : scalar.ToJsonString(),
                _ => scalar.ToJsonString(),
            };
        }
    }

    /// <summary>One row per resource, numbered by its place in the text, with its problems.</summary>
    /// <remarks>
    /// <paramref name="rowPer"/> keeps the resources of one <c>resourceType</c>,
    /// compared case-blind.
    /// </remarks>
    public static IEnumerable<Dictionary<string, object>> Rows(string text, string rowPer, bool lostCharacters = false, string version = null, FhirBatchVersion batch = null)
    {
        var filter = rowPer?.Trim() ?? Resource.Empty;
        var row = 0L;
        foreach (var resource in ParseAll(text, version, batch))
        {
            row++;
            if (filter.Length > 0 && !string.Equals(resource.ResourceType, filter, StringComparison.OrdinalIgnoreCase)) continue;
            HealthMessageSource.FlagLost(resource.Problems, lostCharacters);
            var out_ = resource.Flatten();
            out_[Tabular.RowNumber] = row;
            out_[Tabular.Problems] = string.Join(Resource.ProblemSeparator, resource.Problems);
            yield return out_;
        }
    }

    /// <summary>The release a resource's type and members point to, and why.</summary>
    private static (string Version, string Reason) Classify(string type, JsonObject node)
    {
        if (OnlyR5.Contains(type)) return (Resource.NewestVersion, type + Resource.OnlyInNewest);
        if (OnlyR4.Contains(type)) return (Resource.OldVersion, type + Resource.OnlyInOld);
        if (NotR5.Contains(type)) return (Resource.PreNewestVersions, type + Resource.OnlyBeforeNewest);

        string newer;
        if (type == Resource.ReshapedType)
            newer = node[Resource.ReshapedMember] is JsonArray ? Resource.ReshapedMemberIsList
                    : node[Resource.ReshapedTypeNewMember] is not null ? Resource.ReshapedTypeNewMemberFound : null;
        else if (type == Resource.RenamedType)
            newer = node[Resource.RenamedTypeNewMember] is not null ? Resource.RenamedTypeNewMemberFound : null;
        else if (type == Resource.SharedChangeTypeFirst)
            newer = node[Resource.SharedNewMember] is not null ? type + Resource.SharedNewMemberFound : null;
        else if (type == Resource.SharedChangeTypeSecond)
            newer = node[Resource.SharedNewMember] is not null ? type + Resource.SharedNewMemberFound
                    : node[Resource.SecondTypeNewMember] is not null ? Resource.SecondTypeNewMemberFound : null;
        else if (type == Resource.SharedChangeTypeThird || type == Resource.SharedChangeTypeFourth)
            newer = node[Resource.SharedNewMember] is not null ? type + Resource.SharedNewMemberFound : null;
        else newer = null;
        if (newer is not null) return (Resource.NewestVersion, newer + Resource.OnlyInNewest);

        string older;
        if (type == Resource.ReshapedType)
            older = node[Resource.ReshapedMember] is JsonObject ? Resource.ReshapedMemberIsObject
                    : node[Resource.ReshapedTypeOldMember] is not null ? Resource.ReshapedTypeOldMemberFound : null;
        else if (type == Resource.SharedChangeTypeFirst || type == Resource.SharedChangeTypeSecond
                 || type == Resource.SharedChangeTypeThird || type == Resource.SharedChangeTypeFourth)
            older = node[Resource.SharedOldMember] is not null || node[Resource.SharedOldMemberAlternative] is not null
                    ? type + Resource.SharedOldMemberFound : null;
        else older = null;
        if (older is not null) return (Resource.PreNewestVersions, older + Resource.OnlyBeforeNewest);

        return (Resource.AnyVersion, Resource.NothingDecides);
    }

    public override string ToString() =>
            FormattableString.Invariant($"{ResourceType}{Resource.Open}{Version}{Resource.Close}");

    /// <summary>
    /// Members kept in the row as their JSON text rather than walked into.
    /// </summary>
    private static readonly HashSet<string> RawKeys = new(StringComparer.Ordinal)
    {
        FhirExtension.Extension, FhirBody.Contained, FhirBody.RawJson,
    };

    /// <summary>Resource types that settle a resource on the newest release.</summary>
    private static readonly HashSet<string> OnlyR5 =
    [
        FhirResourceTypes.ActorDefinition, FhirResourceTypes.ArtifactAssessment,
        FhirResourceTypes.BiologicallyDerivedProductDispense, FhirResourceTypes.ConditionDefinition,
        FhirResourceTypes.DeviceDispense, FhirResourceTypes.DeviceUsage, FhirResourceTypes.EncounterHistory,
        FhirResourceTypes.FormularyItem, FhirResourceTypes.GenomicStudy, FhirResourceTypes.ImagingSelection,
        FhirResourceTypes.InventoryItem, FhirResourceTypes.InventoryReport,
        FhirResourceTypes.MedicinalProductDefinition, FhirResourceTypes.NutritionIntake,
        FhirResourceTypes.Permission, FhirResourceTypes.RegulatedAuthorization,
        FhirResourceTypes.Requirements, FhirResourceTypes.SubscriptionTopic, FhirResourceTypes.Transport,
    ];

    /// <summary>Resource types that settle a resource on a release before the newest.</summary>
    private static readonly HashSet<string> NotR5 =
    [
        FhirResourceTypes.MolecularSequence, FhirResourceTypes.Media,
        FhirResourceTypes.MedicinalProduct, FhirResourceTypes.MedicinalProductAuthorization,
        FhirResourceTypes.MedicinalProductContraindication, FhirResourceTypes.MedicinalProductIndication,
        FhirResourceTypes.MedicinalProductUndesirableEffect,
    ];

    /// <summary>Resource types that settle a resource on the older release.</summary>
    private static readonly HashSet<string> OnlyR4 =
    [
        FhirResourceTypes.CatalogEntry, FhirResourceTypes.DeviceUseStatement,
        FhirResourceTypes.EffectEvidenceSynthesis, FhirResourceTypes.MedicinalProductIngredient,
        FhirResourceTypes.MedicinalProductInteraction, FhirResourceTypes.MedicinalProductManufactured,
        FhirResourceTypes.MedicinalProductPackaged, FhirResourceTypes.MedicinalProductPharmaceutical,
        FhirResourceTypes.ResearchDefinition, FhirResourceTypes.ResearchElementDefinition,
        FhirResourceTypes.RiskEvidenceSynthesis, FhirResourceTypes.SubstanceNucleicAcid,
        FhirResourceTypes.SubstancePolymer,
    ];
}
