using System.Runtime.CompilerServices;
using DorvaRo.Application.Services.Health;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.Integration;

// <summary>Why a changed definition may NOT resume a pending send — see `PendingResume` and the
// `Advanced` guidance #53 ("a missed amendment can never be 'caught up'").</summary>
public enum SendResumeBlock { None, SourceChanged, NoKey }

/// <summary>Moves data from a source (a database query or a file) to a destination (a webhook/API or a file),
/// shaped by field mappings, filters, validation and anonymization. A preview/IDE first — the GUI + the
/// `DorvaRo integration …` CLI verbs both drive this one service.</summary>
public interface IIntegrationService
{
    /// <summary>Discover the source's field set by previewing a small sample — the Source step's field picker
    /// ("drag these in"). It moves no data destination-side and writes (and audits) nothing. <paramref name="sampleSize"/>
    /// caps the records read; a field that is missing from or null in every sampled record may not be listed
    /// (raise it to widen the net). Returns the distinct fields in first-seen order; <see cref="IntegrationSourceField.Value"/>
    /// is the first non-null value seen, so the UI can preview a pick-list without a second round trip.</summary>
    Task<IReadOnlyList<IntegrationSourceField>> DiscoverAsync(IntegrationSource source, int sampleSize = 100, CancellationToken ct = default);

    /// <summary>Read and parse a HL7 `message source`'s messages (up to `max`) into the sample messages the
    /// HL7 source field picker reads — the message's type, the source named for it (or a note that there's no
    /// source, when it has none), and its raw segments (#70). Read-only: no destination, no audit. A source
    /// (file / inline payload) that yields no message throws.</summary>
    Task<IReadOnlyList<Hl7Message>> SampleMessagesAsync(IntegrationSource source, int max = 20, CancellationToken ct = default);

    /// <summary>Read and parse a FHIR `resource source`'s resources (up to `max`) into the sample resources
    /// the FHIR source field picker reads — each one's `resourceType` and its flattened dotted-path → value
    /// rows (#70). Read-only, like `SampleMessagesAsync`.</summary>
    Task<IReadOnlyList<FhirResource>> SampleResourcesAsync(IntegrationSource source, int max = 20, CancellationToken ct = default);

    /// <summary>Read and parse a TISS `guide source`'s guides (up to `max`) into the sample guides the
    /// TISS source field picker reads — each one's type (a TISS XML document's root element, e.g.
    /// Opme0001 / Anexo02) and its collected column → value map (#70). Read-only, like the other samplers.</summary>
    Task<IReadOnlyList<TissGuide>> SampleGuidesAsync(IntegrationSource source, int max = 20, CancellationToken ct = default);

    /// <summary>Check a definition without sending: the name/destination URL are set, the URL is a safe HTTP(S)
    /// URL, exactly one source kind's fields are set, there's at least one mapping (a destination path and — for
    /// a query source — a field/parameter), a query source has SQL, and each file path is relative and stays
    /// under the working directory. <paramref name="definition"/> has its transient Connection set by the caller.</summary>
    IReadOnlyList<string> Validate(IntegrationDefinition definition);

    /// <summary>Read the source and shape the first `count` records through the mappings, filters,
    /// validation and anonymization — what will be sent, minus the send and the source-record guards.
    /// Validation findings come back per item (the run would skip that record); a source / anonymization
    /// error (an unknown mapping, an anonymizer that fails) throws. Read-only by construction: no source-record
    /// integrity guards set, no send, no run id, no audit. <paramref name="hideIdentifying"/> hides identifying
    /// values exactly as `RunAsync` does — the silenced-send privacy guarantee (#21), so the GUI's Preview never
    /// shows an identifying value the run would hide; the CLI `preview` verb leaves it off.</summary>
    Task<IReadOnlyList<IntegrationPreviewItem>> PreviewAsync(IntegrationDefinition definition, int count = 5, bool hideIdentifying = false, CancellationToken ct = default);

    /// <summary>Probe that the definition's destination is ready to receive — a `file destination` that the
    /// output directory can be created and a file written there, or an Azure blob destination whose resolved
    /// client can create its container (#54, a write self-test) — returning a one-line summary. It sends
    /// nothing, writes no audit row, and never prints the Azure credentials. A connector destination has no
    /// cheap probe and throws instead. <paramref name="definition"/> carries the save target's Connection and,
    /// when the user picked one, its Servers otherwise, the process-wide Azure config applies — the definition's
    /// URL is ignored. Can throw anything the destination throws (an unwritable directory, an Azure
    /// authentication / permission / quota failure), exactly as a run would.</summary>
    Task<string> TestDestinationAsync(IntegrationDefinition definition, CancellationToken ct = default);

    /// <summary>Run the saved integration: read records, shape each through the mappings/filters/validation/
    /// anonymization, and send in batches — or, when the definition's `dry run` flag is on, shape the same
    /// batches and skip the send entirely (#84: counted in the result, redacted in the audit, never written).
    /// Writes a run id + source-record integrity guards while reading, an audit row at the end, a checkpoint
    /// after each sent batch (clearing it on success — unless `useCheckpoint` is false, or the definition's
    /// "reliable completion" opt-out is on, #36), and advances the watermark on a query source run. `maxRecords`
    /// caps the records read (0 = all). <paramref name="resume"/> is `Auto` / `AlwaysResume` / `AlwaysRestart`:
    /// `Auto` resumes only when the saved definition is unchanged (hash check — a CLI/GUI/scheduled re-run of the same
    /// definition resumes; a modified one restarts), the others force the choice — restart logs a
    /// warning and discards the checkpoint.</summary>
    Task<IntegrationRunResult> RunAsync(IntegrationDefinition definition, int maxRecords = 0, IProgress<IntegrationProgress>? progress = null, IntegrationResumeMode? resume = null, bool useCheckpoint = true,
        SendRetryList? retry = null, CancellationToken ct = default);

    /// <summary>The checkpoint block that would catch an unchecked resume of the given definition, or None
    /// (#45: Advanced guidance #56): `SourceChanged` when the definition's content differs from what the
    /// checkpoint recorded (a definition file with Modified ≥ the checkpoint's creation, or whose content hash
    /// doesn't match — a missed amendment can never be caught up), or `NoKey` (#53) when the checkpoint carries
    /// no record key and the source is NOT known immutable (a query source with `immutable source` set, or a
    /// file source re-read unconditionally — `files (all)` / `records (all)` / no `import marker` — the kinds
    /// that never build one): a key rebuilt from anonymized record values could skip or duplicate records.
    /// Returns null when no checkpoint exists (nothing to resume), or when the checkpoint
    /// was written by the operator as part of the same invocation (the resume flow validates the ORIGINAL
    /// checkpoint before replacing it — see #51).</summary>
    SendResumeInfo? PendingResume(IntegrationDefinition definition);
}
