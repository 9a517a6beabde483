using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>
/// Capabilities the UI uses to adapt its affordances. Returned by
/// <see cref="INoSqlConnector.Capabilities" />.
/// </summary>
public sealed record NoSqlCapabilities(
    /// <summary>Documents come back ordered by key — chunked reads are safe (Redis key order is lexicographic, not tombstone-stable).</summary>
    bool OrderedByKey,
    /// <summary>A count is cheap (metadata/estimate); when false it is a bounded sample.</summary>
    bool CheapCount,
    /// <summary>How the UI should label the identity column (e.g. "_id", "key").</summary>
    string KeyDescription,
    /// <summary>The plain-language tool limitation, or null when the tool is the full driver.</summary>
    string? Warning = null);

/// <summary>
/// One document/item as the connector reads it.
/// </summary>
/// <param name="Key">The key the document was fetched by (the row identity the user lists and picks).</param>
/// <param name="Body">The document body as a JSON object, built once at read time (the writers serialise a tree, no Dictionary buffer).</param>
public sealed record NoSqlDocument(string Key, System.Text.Json.Nodes.JsonObject Body);

/// <summary>
/// The application-side connector seam for <b>NoSQL</b> targets: the four-operation
/// MongoDB abstraction (test-connection, list collections, count, read) plus a single-document
/// fetch for the old/new-proof notice and the staging proof-of-write — kept OUT of
/// <see cref="IDatabaseConnector" />, whose schema-less contract (no columns/FKs/relational
/// export) a document store does not satisfy. An abstraction, never a driver type — the
/// driver (and its BSON materialisation bound) lives behind this seam in Infrastructure.
/// </summary>
public interface INoSqlConnector
{
    /// <summary>Which target this connector speaks for — the selector keys on it so the two protocols stay strictly separated.</summary>
    DatabaseType Type { get; }

    /// <summary>The capability flags the UI adapts its affordances from.</summary>
    NoSqlCapabilities Capabilities { get; }

    /// <summary>Opens the client, pings the server, and reports pass/fail with latency; never throws.</summary>
    Task<ConnectionTestResult> TestAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>
    /// The collections in the database, ordered by name — the NoSQL analogue of objects.list.
    /// One level only: collection/object structure is not expanded into documents,
    /// which would turn the count and the export into a recursive walk.
    /// </summary>
    Task<List<string>> ListCollectionsAsync(ConnectionProfile profile, CancellationToken ct = default);

    /// <summary>The collection's document count when <see cref="NoSqlCapabilities.CheapCount" /> is true; otherwise null (never a verbatim scan).</summary>
    Task<long?> CountAsync(ConnectionProfile profile, string collection, CancellationToken ct = default);

    /// <summary>Streams the collection's documents in key order (tombstone-stable) as a plain-JSON body + key pair; a positive <paramref name="limit" /> caps the read.</summary>
    IAsyncEnumerable<NoSqlDocument> ReadAsync(ConnectionProfile profile, string collection, int? limit = null, CancellationToken ct = default);

    /// <summary>
    /// The one document with the given key (the proof-of-write read-back and the old/new
    /// notice's old-image capture) — by default a read of the collection filtered by key.
    /// Tombstone lag is absorbed by the bounded read-back retry in the verification flow (C1);
    /// this method is one attempt. Null when the key is absent.
    /// </summary>
    async Task<NoSqlDocument?> GetAsync(ConnectionProfile profile, string collection, string key, CancellationToken ct = default)
    {
        // This default has no keyed lookup, so it streams the whole collection with no limit and
        // stops at the first match; a miss costs a full read. Connectors with a direct key fetch
        // can override it. The token is passed to ReadAsync and again through WithCancellation so
        // an iterator that takes it through its enumerator also sees it.
        await foreach (var document in ReadAsync(profile, collection, null, ct).WithCancellation(ct).ConfigureAwait(false))
        {
            // String equality here is ordinal and case-sensitive, so keys that differ only in case
            // do not match. Only the first matching document is returned; any later duplicate is
            // never seen.
            if (document.Key == key)
            {
                // Returning inside await foreach disposes the enumerator, which ends the read
                // early.
                return document;
            }
        }

        // An empty collection or an absent key gives null rather than an exception.
        return null;
    }
}
