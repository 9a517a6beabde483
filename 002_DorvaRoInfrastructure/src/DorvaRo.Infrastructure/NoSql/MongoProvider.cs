/*
 * Moves row dictionaries into and out of MongoDB collections for a provider built on
 * NoSqlProviderBase. Each database call opens its own client from the connection profile through
 * MongoConnector.CreateClient and disposes it before returning, so calls share no connection
 * state. On the write path, ToBson converts row values, BuildDocument or KeyFilter places the key
 * column under the field name from StringTable.Text199(), and WriteAsync sends one unordered bulk
 * write. FetchRowsByKeysAsync reads matches back through FromBson into case-insensitive
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DorvaRo.Domain.Entities;
using MongoDB.Bson;
using MongoDB.Driver;
using Sql;

namespace DorvaRo.Infrastructure.NoSql;

/// <summary>
/// MongoDB provider. A collection is the "table"; a document is the "row"; the _id field acts as the primary key.
/// Schema discovery samples the first <see cref="FieldSample"/> documents and infers field names + BSON types.
///
/// Conversion notes: decimal, Guid, DateTimeOffset, DateOnly, TimeOnly, and ulong reference values
/// map explicitly to BSON fields.
/// </summary>
public sealed class MongoProvider : NoSqlProviderBase
{
    /// <summary>
    /// Caps how many documents GetColumnsAsync reads, so fields that first appear in later
    /// documents are not reported.
    /// </summary>
    private const int FieldSample = 100;

    public MongoProvider() : base(new MongoConnector()) { }
    public override bool IsSchemaless => true;

    private static IMongoCollection<BsonDocument> GetCollection(MongoClient client, string database, string collection) => client.GetDatabase(database).GetCollection<BsonDocument>(collection);

    public override async Task<List<ColumnSchema>> GetColumnsAsync(ConnectionProfile profile, DataOrigin source, System.Threading.CancellationToken ct = default)
    {
        var (client, db) = MongoConnector.CreateClient(profile);
        using (client)
        {
            // An empty filter with Limit takes documents in whatever order the server returns
            // them, so the sampled set is not guaranteed to be stable between calls.
            var docs = await GetCollection(client, db, source.Text).Find(FilterDefinition<BsonDocument>.Empty).Limit(FieldSample).ToListAsync(ct).ConfigureAwait(false);
            // Grouping keeps first-seen order, and the type comes from the first document holding
            // the field. Example: {a: Int32, b: String} then {b: Int32, c: Double} yields a(1,
            // Int32), b(2, String), c(3, Double).
            return docs.SelectMany(d => d.Elements)
                .Select(e => (Name: e.Name, Type: e.Value.BsonType.ToString()))
                .GroupBy(e => e.Name)
                .Select((g, i) => new ColumnSchema
                {
                    ColumnName = g.Key,
                    DataType = g.First().Type,
                    IsNullable = true,
                    IsPrimaryKey = g.Key == StringTable.Text199(),
                    OrdinalPosition = i + 1
                })
                .ToList();
        }
    }

    public override Task CreateTableAsync(ConnectionProfile profile, string tableName, IReadOnlyList<ColumnSchema> columns, string keyColumn, System.Threading.CancellationToken ct = default)
        => Task.CompletedTask;      // MongoDB collections are schemaless — nothing to create up front.

    // ---------------------------------------------------------------------- BSON type mapping
    public static BsonValue ToBson(object? value) => value switch
    {
        null or DBNull => BsonNull.Value,
        decimal d => new BsonDecimal128(d),
        Guid g => new BsonBinaryData(g, GuidRepresentation.Standard),
        DateTimeOffset dto => new BsonDateTime(dto.UtcDateTime),
        DateTime dt => new BsonDateTime(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt),
        DateOnly d => new BsonDateTime(d.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)),
        TimeSpan or TimeOnly => new BsonString(Convert.ToString(value, CultureInfo.InvariantCulture)!),
        char c => new BsonString(c.ToString()),
        ushort or uint or sbyte or byte => new BsonInt64(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
        ulong u => new BsonDecimal128((Decimal128)u),
        float f => new BsonDouble(f),
        _ => BsonTypeMapper.MapToBsonValue(value)
    };

    /// <summary>
    /// Only standard-subtype binaries come back as Guid, which matches how ToBson writes them.
    /// Widened values do not return to their original types: a uint written as Int64 reads back as
    /// long, and a ulong reads back as decimal.
    /// </summary>
    public static object? FromBson(BsonValue v) => v switch
    {
        BsonBinaryData { SubType: BsonBinarySubType.UuidStandard } b => b.ToGuid(GuidRepresentation.Standard),
        BsonDecimal128 d => (decimal)d.Value,               // restore the exact decimal
        BsonNull => null,
        _ => BsonTypeMapper.MapToDotNetValue(v)
    };

    private static BsonDocument BuildDocument(IDictionary<string, object?> row, string keyColumn, IReadOnlyList<string> columns)
    {
        // The key value is always written first, under the Text199 field name, and a missing key
        // column stores BsonNull as the key.
        var bsonDocument = new BsonDocument(StringTable.Text199(), ToBson(row.TryGetValue(keyColumn, out var value) ? value : null));
        foreach (var text in columns)
        {
            // Missing columns become BsonNull rather than being left out. The indexer assigns, so
            // a column with the same name as the key field would overwrite the value set above.
            bsonDocument[text] = ToBson(row.TryGetValue(text, out var value2) ? value2 : null);
        }
        return bsonDocument;
    }

    private static FilterDefinition<BsonDocument> KeyFilter(IDictionary<string, object?> row, string keyColumn)
        => Builders<BsonDocument>.Filter.Eq(StringTable.Text199(), ToBson(row.TryGetValue(keyColumn, out var value) ? value : null));

    public override async Task<long> BulkInsertKeyedAsync(
        ConnectionProfile profile,
        string tableName,
        string keyColumn,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool keepIdentity = false,
        bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        System.Threading.CancellationToken ct = default)
    {
        try
        {
            // One insert model is built per row in row order, which lets a write error's Index
            // point straight back into rows.
            return await WriteAsync(profile, tableName, rows.Select(row => (WriteModel<BsonDocument>)new InsertOneModel<BsonDocument>(BuildDocument(row, keyColumn, columns))), ct).ConfigureAwait(false);
        }
        catch (MongoBulkWriteException<BsonDocument> ex) when (skipDuplicateKeyErrors && ex.WriteConcernError is null && ex.WriteErrors.All(e => e.Category == ServerErrorCategory.DuplicateKey))
        {
            foreach (var error in ex.WriteErrors) onRowSkipped?.Invoke(rows[error.Index], error.Message);
            return rows.Count - ex.WriteErrors.Count;
        }
    }

    public override Task<long> BulkUpsertAsync(
        ConnectionProfile profile,
        string tableName,
        string keyColumn,
        IReadOnlyList<string> columns,
        IReadOnlyList<IDictionary<string, object?>> rows,
        bool updateOnMatch = true,
        bool skipDuplicateKeyErrors = false,
        Action<IDictionary<string, object?>, string>? onRowSkipped = null,
        bool useTempStaging = false,
        System.Threading.CancellationToken ct = default)
        => WriteAsync(profile, tableName, rows.Select(row =>
        {
            var replacement = BuildDocument(row, keyColumn, columns);
            // When updateOnMatch is true, an existing document is replaced whole and a missing one
            // is inserted. Otherwise, the full document is wrapped under the operator name from
            // StringTable.FetchString894() and applied as an upsert update.
            return updateOnMatch
                ? (WriteModel<BsonDocument>)new ReplaceOneModel<BsonDocument>(KeyFilter(row, keyColumn), replacement) { IsUpsert = true }
                : new UpdateOneModel<BsonDocument>(KeyFilter(row, keyColumn), new BsonDocument(StringTable.FetchString894(), replacement)) { IsUpsert = true };
        }), ct);

    public override Task<long> BulkUpdateAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<string> columns, IReadOnlyList<IDictionary<string, object?>> rows, System.Threading.CancellationToken ct = default)
        => WriteAsync(profile, tableName, rows.Select(row =>
        {
            var set = new BsonDocument();
            // The key column is excluded case-insensitively so the match field is never rewritten.
            // With no upsert, rows whose key finds no document change nothing.
            foreach (var column in columns.Where(c => !c.Equals(keyColumn, StringComparison.OrdinalIgnoreCase)))
            {
                set[column] = ToBson(row.TryGetValue(column, out var value) ? value : null);
            }
            // The update document holds a single top-level name from StringTable.FetchString895()
            // that wraps the collected field values.
            return (WriteModel<BsonDocument>)new UpdateOneModel<BsonDocument>(KeyFilter(row, keyColumn), new BsonDocument(StringTable.FetchString895(), set));
        }), ct);

    private static async Task<long> WriteAsync(ConnectionProfile profile, string table, IEnumerable<WriteModel<BsonDocument>> writeModels, System.Threading.CancellationToken ct)
    {
        // Materializing the lazily projected models runs any per-row conversion errors before a
        // client is opened, and an empty batch returns 0 without connecting.
        var models = writeModels.ToList();
        if (models.Count == 0) return 0;
        var (client, db) = MongoConnector.CreateClient(profile);
        // IsOrdered = false lets the server continue past failed operations and report all write
        // errors together, which the duplicate-key handling in BulkInsertKeyedAsync depends on.
        using (client) { await GetCollection(client, db, table).BulkWriteAsync(models, new BulkWriteOptions { IsOrdered = false }, ct).ConfigureAwait(false); }
        // Returns the number of operations submitted, not the server's count of matched or
        // modified documents.
        return models.Count;
    }

    public override async Task TruncateAsync(ConnectionProfile profile, string tableName, System.Threading.CancellationToken ct = default)
    {
        var (client, db) = MongoConnector.CreateClient(profile);
        // An empty filter deletes every document but leaves the collection itself in place.
        using (client) await GetCollection(client, db, tableName).DeleteManyAsync(FilterDefinition<BsonDocument>.Empty, ct).ConfigureAwait(false);
    }

    public override async Task<List<IDictionary<string, object?>>> FetchRowsByKeysAsync(ConnectionProfile profile, string tableName, string keyColumn, IReadOnlyList<object?> keys, IReadOnlyList<string>? columns = null, System.Threading.CancellationToken ct = default)
    {
        if (keys.Count == 0) return new List<IDictionary<string, object?>>();
        var (client, db) = MongoConnector.CreateClient(profile);
        using (client)
        {
            // The filter converts each key with ToBson so it matches values stored by
            // BuildDocument. The projection keeps only the key field, so other fields are never
            // read.
            var docs = await GetCollection(client, db, tableName)
                .Find(Builders<BsonDocument>.Filter.In(StringTable.Text199(), keys.Select(ToBson)))
                .Project(Builders<BsonDocument>.Projection.Include(StringTable.Text199()))
                .ToListAsync(ct).ConfigureAwait(false);
            // Each result holds just the key, renamed to keyColumn. Keys with no matching document
            // simply have no entry in the returned list.
            return docs.Select(d => (IDictionary<string, object?>)new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [keyColumn] = MongoProvider.FromBson(d[StringTable.Text199()]) }).ToList();
        }
    }
}
