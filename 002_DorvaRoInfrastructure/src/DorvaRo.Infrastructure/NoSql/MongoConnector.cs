/*
 * Implements the NoSQL connector for MongoDB. Every operation builds a fresh MongoClient from the
 * ConnectionProfile through CreateClient and disposes it when the operation finishes, so no
 * connection state is shared between calls. The only shared member is the static Relaxed writer
 * settings. Documents are written to relaxed extended JSON and re-parsed into System.Text.Json
 * objects. Their display keys come from Key.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using BrokerDestinations;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Sql;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;

namespace DorvaRo.Infrastructure.NoSql;

public sealed class MongoConnector : INoSqlConnector
{
    public DatabaseType Type => DatabaseType.MongoDb;
    /// <summary>
    /// OrderedByKey holds because ReadAsync sorts ascending on the key field. CheapCount holds
    /// because CountAsync uses the collection's estimated count.
    /// </summary>
    public NoSqlCapabilities Capabilities { get; } = new(OrderedByKey: true, CheapCount: true, KeyDescription: StringTable.Text199(), Warning: null);

    /// <summary>
    /// Relaxed output writes plain numbers where possible instead of type wrappers. The same
    /// settings are used for document bodies and for non-string keys, so both render consistently.
    /// </summary>
    private static readonly JsonWriterSettings Relaxed = new() { OutputMode = JsonOutputMode.RelaxedExtendedJson };

    // The client targets the resolved database (or the explicit URI's default) so the listing
    // reflects the profile, not the server. UsesRaw connects through the URI itself.
    internal static (MongoClient Client, string Database) CreateClient(ConnectionProfile d)
    {
        if (d.UsesRaw)
        {
            MongoUrl f = new MongoUrl(d.RawConnectionString!);
            // When the URI names no database, the profile's DatabaseName is used instead.
            return (new MongoClient(f), f.DatabaseName ?? d.DatabaseName);
        }

        // The 15-second server selection timeout limits how long an unreachable host delays each
        // operation.
        MongoClientSettings e = new()
        {
            Server = new MongoServerAddress(d.Host.Trim(), ConnectionHelper.ResolvePort(d)),
            ServerSelectionTimeout = TimeSpan.FromSeconds(15)
        };
        // Authentication is added only for a non-empty username. The auth source falls back to
        // StringTable.Text201(), and a null password is replaced by StringTable.Text19().
        if (!string.IsNullOrEmpty(d.Username))
            e.Credential = MongoCredential.CreateCredential(ConnectionHelper.FindExtraParam(d, StringTable.Text200()) ?? StringTable.Text201(), d.Username, d.Password ?? StringTable.Text19());
        return (new MongoClient(e), d.DatabaseName);
    }

    public async Task<ConnectionTestResult> TestAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        try
        {
            (MongoClient client, string database) = MongoConnector.CreateClient(profile);
            // An empty database name falls back to StringTable.Text201(), the same fallback used
            // for the credential source.
            using (client)
                await client.GetDatabase(string.IsNullOrEmpty(database) ? StringTable.Text201() : database)
                    .RunCommandAsync<BsonDocument>(new BsonDocument(StringTable.StoredText566(), 1), cancellationToken: ct)
                    .ConfigureAwait(false);

            return ConnectionTestResult.Ok();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ConnectionHelper.ToFailedResult(ex);
        }
    }

    public async Task<List<string>> ListCollectionsAsync(ConnectionProfile profile, CancellationToken ct = default)
    {
        (MongoClient client, string database) = MongoConnector.CreateClient(profile);
        using (client)
        {
            using IAsyncCursor<string> names = await client.GetDatabase(database)
                .ListCollectionNamesAsync(cancellationToken: ct)
                .ConfigureAwait(false);

            // Names with the StringTable.StoredText565() prefix are dropped by ordinal comparison.
            // The rest are sorted case-insensitively, so "b", "A" becomes "A", "b".
            return (await names.ToListAsync(ct).ConfigureAwait(false))
                .Where(d => !d.StartsWith(StringTable.StoredText565(), StringComparison.Ordinal))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public async Task<long?> CountAsync(ConnectionProfile profile, string collection, CancellationToken ct = default)
    {
        (MongoClient client, string database) = MongoConnector.CreateClient(profile);
        // The count comes from collection metadata without scanning documents, so it may differ
        // slightly from the exact number.
        using (client)
            return await client.GetDatabase(database)
                .GetCollection<BsonDocument>(collection)
                .EstimatedDocumentCountAsync(cancellationToken: ct)
                .ConfigureAwait(false);
    }

    public async IAsyncEnumerable<NoSqlDocument> ReadAsync(ConnectionProfile profile, string collection,
        int? limit = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        (MongoClient client, string database) = MongoConnector.CreateClient(profile);
        using (client)
        {
            // The empty filter reads all documents, fetched in ReadPageSize batches. Sorting
            // ascending by key keeps the order repeatable across reads.
            IFindFluent<BsonDocument, BsonDocument> find = client.GetDatabase(database)
                .GetCollection<BsonDocument>(collection)
                .Find(FilterDefinition<BsonDocument>.Empty, new FindOptions { BatchSize = ConnectionHelper.ReadPageSize })
                .Sort(Builders<BsonDocument>.Sort.Ascending(StringTable.Text199()));
            // A null, zero or negative limit means no limit.
            if (limit is > 0)
                find = find.Limit(limit);

            using IAsyncCursor<BsonDocument> cursor = await find.ToCursorAsync(ct).ConfigureAwait(false);

            // Because the using block wraps the yields, the client stays open until enumeration
            // completes or the consumer disposes the enumerator.
            while (await cursor.MoveNextAsync(ct).ConfigureAwait(false))
                foreach (BsonDocument doc in cursor.Current)
                    yield return new NoSqlDocument(MongoConnector.Key(doc.GetValue(StringTable.Text199(), BsonNull.Value)),
                        System.Text.Json.Nodes.JsonNode.Parse(doc.ToJson(MongoConnector.Relaxed))!.AsObject());
        }
    }

    public async Task<NoSqlDocument?> GetAsync(ConnectionProfile profile, string collection, string key, CancellationToken ct = default)
    {
        // The same text may be stored under different BSON types, so every matching form is
        // collected. For example, "42" gives string "42", Int64 42 and Int32 42. "5000000000"
        // gives only the string and Int64 forms, since it exceeds the int range.
        List<BsonValue> ids = [new BsonString(key)];
        if (ObjectId.TryParse(key, out ObjectId oid))
            ids.Add(new BsonObjectId(oid));
        if (long.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out long num))
        {
            ids.Add(new BsonInt64(num));
            if (num is >= int.MinValue and <= int.MaxValue)
                ids.Add(new BsonInt32((int)num));
        }

        (MongoClient client, string database) = MongoConnector.CreateClient(profile);
        using (client)
        {
            // The In filter matches any of the candidate types. Limit(1) returns a single document
            // even if several types match.
            BsonDocument? doc = await client.GetDatabase(database)
                .GetCollection<BsonDocument>(collection)
                .Find(Builders<BsonDocument>.Filter.In(StringTable.Text199(), ids))
                .Limit(1)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            return doc is null ? null
                : new NoSqlDocument(MongoConnector.Key(doc.GetValue(StringTable.Text199(), BsonNull.Value)),
                    System.Text.Json.Nodes.JsonNode.Parse(doc.ToJson(MongoConnector.Relaxed))!.AsObject());
        }
    }

    // Id exibido como o valor puro: string crua, não "ObjectId(\"...\")" nem aspas de JSON.
    public static string Key(BsonValue id) => id switch
    {
        BsonObjectId oid => oid.Value.ToString(),
        BsonString s => s.Value,
        _ => id.ToJson(MongoConnector.Relaxed) // inteiros / GUID / data: JSON estável (relaxed), nunca toString
    };
}
