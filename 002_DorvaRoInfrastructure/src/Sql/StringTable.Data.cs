// Restores the lost string-table values of this assembly from their call sites:
// Text0..Text364 are decoded from EncodedData (offsets/lengths in _P.cs; entries no code
// uses are padded with spaces of their recorded length); StoredText*/FetchString* are plain methods.
namespace Sql
{
    using System.Text;

    internal partial class StringTable
    {
        static StringTable()
        {
            Cache = new string[906];
            string[] texts =
            {
                new string(' ', 34), // 0 (unused)
                new string(' ', 17), // 1 (unused)
                new string(' ', 2), // 2 (unused)
                new string(' ', 21), // 3 (unused)
                new string(' ', 18), // 4 (unused)
                new string(' ', 20), // 5 (unused)
                new string(' ', 17), // 6 (unused)
                new string(' ', 46), // 7 (unused)
                new string(' ', 8), // 8 (unused)
                new string(' ', 27), // 9 (unused)
                new string(' ', 49), // 10 (unused)
                "DORVARO_UPDATE_URL", // 11
                "https://example.com/download/product-latest.json", // 12
                "DORVARO_UPDATE_AUTH_URL", // 13
                "Manifest download URL is not on a trusted host; using the default one.", // 14
                "https://license.example.com/api/updates/v1/link", // 15
                "DorvaRo-Updater/", // 16
                "dev", // 17
                "0.0.0", // 18
                "", // 19
                "example.com", // 20
                ".example.com", // 21
                new string(' ', 10), // 22 (unused)
                new string(' ', 9), // 23 (unused)
                new string(' ', 4), // 24 (unused)
                new string(' ', 10), // 25 (unused)
                new string(' ', 3), // 26 (unused)
                new string(' ', 3), // 27 (unused)
                new string(' ', 3), // 28 (unused)
                new string(' ', 3), // 29 (unused)
                new string(' ', 14), // 30 (unused)
                new string(' ', 3), // 31 (unused)
                new string(' ', 7), // 32 (unused)
                new string(' ', 11), // 33 (unused)
                new string(' ', 11), // 34 (unused)
                new string(' ', 19), // 35 (unused)
                new string(' ', 11), // 36 (unused)
                new string(' ', 12), // 37 (unused)
                new string(' ', 17), // 38 (unused)
                "connections", // 39
                "Too many connections in the DBeaver file.", // 40
                "name", // 41
                "provider", // 42
                "driver", // 43
                "/", // 44
                "configuration", // 45
                "handlers", // 46
                "host", // 47
                "database", // 48
                "port", // 49
                "folder", // 50
                "DBeaver", // 51
                "user", // 52
                "postgresql", // 53
                "sqlserver", // 54
                "mssql", // 55
                "mysql", // 56
                "mariadb", // 57
                "jaybird", // 58
                "generic", // 59
                "sqlite", // 60
                "oracle", // 61
                "cache", // 62
                "iris", // 63
                "maria", // 64
                "#connection", // 65
                "password", // 66
                ": entry too large", // 67
                "^projects/([^/]+)/\\.dbeaver/data-sources(-[^/]*)?\\.json$", // 68
                "^projects/([^/]+)/\\.dbeaver/credentials-config\\.json$", // 69
                "babb4a9f774ab853c96c2d653dfe544a", // 70
                "connections.json", // 71
                ".bak", // 72
                ".tmp", // 73
                "Neither the connections file nor its backup is valid: ", // 74
                "Could not read connections file: ", // 75
                "PasswordProtected", // 76
                "RawConnectionStringProtected", // 77
                "Passphrase needs at least 6 characters.", // 78
                "Not a config file.", // 79
                "Wrong passphrase or corrupt file data.", // 80
                "DORVAROCF", // 81
                "dorvaro.sec", // 82
                "checkpoints", // 83
                ".json", // 84
                "history.json", // 85
                ".", // 86
                "N", // 87
                ".lock", // 88
                new string(' ', 1), // 89 (unused)
                new string(' ', 1), // 90 (unused)
                new string(' ', 2), // 91 (unused)
                "\"\"", // 92
                "\"", // 93
                new string(' ', 6), // 94 (unused)
                new string(' ', 6), // 95 (unused)
                new string(' ', 5), // 96 (unused)
                new string(' ', 13), // 97 (unused)
                new string(' ', 7), // 98 (unused)
                " ", // 99
                new string(' ', 6), // 100 (unused)
                ":", // 101
                new string(' ', 20), // 102 (unused)
                new string(' ', 16), // 103 (unused)
                new string(' ', 5), // 104 (unused)
                new string(' ', 10), // 105 (unused)
                new string(' ', 20), // 106 (unused)
                new string(' ', 9), // 107 (unused)
                new string(' ', 15), // 108 (unused)
                new string(' ', 11), // 109 (unused)
                new string(' ', 16), // 110 (unused)
                new string(' ', 9), // 111 (unused)
                new string(' ', 37), // 112 (unused)
                new string(' ', 21), // 113 (unused)
                new string(' ', 152), // 114 (unused)
                new string(' ', 15), // 115 (unused)
                new string(' ', 36), // 116 (unused)
                new string(' ', 24), // 117 (unused)
                new string(' ', 97), // 118 (unused)
                new string(' ', 7), // 119 (unused)
                new string(' ', 16), // 120 (unused)
                new string(' ', 26), // 121 (unused)
                new string(' ', 10), // 122 (unused)
                new string(' ', 5), // 123 (unused)
                new string(' ', 132), // 124 (unused)
                new string(' ', 9), // 125 (unused)
                new string(' ', 9), // 126 (unused)
                new string(' ', 55), // 127 (unused)
                new string(' ', 9), // 128 (unused)
                new string(' ', 115), // 129 (unused)
                new string(' ', 8), // 130 (unused)
                new string(' ', 9), // 131 (unused)
                new string(' ', 24), // 132 (unused)
                new string(' ', 7), // 133 (unused)
                new string(' ', 80), // 134 (unused)
                new string(' ', 7), // 135 (unused)
                new string(' ', 13), // 136 (unused)
                new string(' ', 44), // 137 (unused)
                new string(' ', 76), // 138 (unused)
                new string(' ', 7), // 139 (unused)
                new string(' ', 7), // 140 (unused)
                new string(' ', 50), // 141 (unused)
                new string(' ', 6), // 142 (unused)
                new string(' ', 26), // 143 (unused)
                new string(' ', 6), // 144 (unused)
                new string(' ', 5), // 145 (unused)
                new string(' ', 8), // 146 (unused)
                new string(' ', 52), // 147 (unused)
                new string(' ', 110), // 148 (unused)
                "dorvaro", // 149
                new string(' ', 22), // 150 (unused)
                new string(' ', 18), // 151 (unused)
                new string(' ', 14), // 152 (unused)
                new string(' ', 132), // 153 (unused)
                new string(' ', 4), // 154 (unused)
                new string(' ', 3), // 155 (unused)
                new string(' ', 49), // 156 (unused)
                new string(' ', 10), // 157 (unused)
                new string(' ', 11), // 158 (unused)
                new string(' ', 23), // 159 (unused)
                "Need keyspace.table: ", // 160
                "O", // 161
                "text", // 162
                "uuid", // 163
                "varchar", // 164
                "counter", // 165
                "tinyint", // 166
                "boolean", // 167
                "decimal", // 168
                "ascii", // 169
                "float", // 170
                "int", // 171
                "bigint", // 172
                "varint", // 173
                "double", // 174
                "smallint", // 175
                "timestamp", // 176
                "Unsupported CQL key type ", // 177
                " (column ", // 178
                "); only scalar key types are usable in an id.", // 179
                "partition, clustering keys", // 180
                "No fast row count.", // 181
                "system", // 182
                "system_auth", // 183
                "system_schema", // 184
                "system_distributed", // 185
                "system_traces", // 186
                "system_views", // 187
                "system_virtual_schema", // 188
                "dse_system", // 189
                "dse_security", // 190
                "dse_auth", // 191
                "dse_leases", // 192
                "dse_insights", // 193
                "dse_insights_local", // 194
                "solr_admin", // 195
                "queryPort", // 196
                "/query/service", // 197
                "META().id", // 198
                "_id", // 199
                "authSource", // 200
                "admin", // 201
                new string(' ', 18), // 202 (unused)
                "o", // 203
                new string(' ', 5), // 204 (unused)
                "application/json", // 205
                new string(' ', 3), // 206 (unused)
                new string(' ', 6), // 207 (unused)
                new string(' ', 4), // 208 (unused)
                new string(' ', 21), // 209 (unused)
                "key", // 210
                new string(' ', 4), // 211 (unused)
                new string(' ', 6), // 212 (unused)
                new string(' ', 15), // 213 (unused)
                new string(' ', 16), // 214 (unused)
                new string(' ', 102), // 215 (unused)
                new string(' ', 24), // 216 (unused)
                "bootstrapServers", // 217
                new string(' ', 12), // 218 (unused)
                "topic", // 219
                new string(' ', 12), // 220 (unused)
                "securityProtocol", // 221
                "Plaintext", // 222
                new string(' ', 4), // 223 (unused)
                new string(' ', 12), // 224 (unused)
                new string(' ', 12), // 225 (unused)
                "routingKey", // 226
                new string(' ', 12), // 227 (unused)
                "serviceUrl", // 228
                new string(' ', 6), // 229 (unused)
                "pulsar+ssl", // 230
                new string(' ', 12), // 231 (unused)
                new string(' ', 12), // 232 (unused)
                new string(' ', 12), // 233 (unused)
                new string(' ', 12), // 234 (unused)
                "timeoutSeconds", // 235
                "clientId", // 236
                "compression", // 237
                "None", // 238
                "saslMechanism", // 239
                "Plain", // 240
                "caFile", // 241
                " \u2192 topic '", // 242
                "' (", // 243
                ")", // 244
                "Bootstrap servers", // 245
                "Comma-separated host:port, e.g. k1:9092", // 246
                "Topic", // 247
                "Topic to publish to; it must already exist in Kafka.", // 248
                "Message key", // 249
                "Optional message key template (column placeholders allowed).", // 250
                "Security", // 251
                "Ssl", // 252
                "SaslPlaintext", // 253
                "SaslSsl", // 254
                "SASL mechanism", // 255
                "ScramSha256", // 256
                "ScramSha512", // 257
                "securityProtocol=SaslPlaintext,SaslSsl", // 258
                "User", // 259
                "Password", // 260
                "Client ID", // 261
                "CA certificate path", // 262
                "PEM file holding the broker's CA", // 263
                "securityProtocol=Ssl,SaslSsl", // 264
                "Compression", // 265
                "Gzip", // 266
                "Snappy", // 267
                "Lz4", // 268
                "Zstd", // 269
                "Timeout (s)", // 270
                "30", // 271
                "Seconds to wait for each message delivery, 5 to 600", // 272
                "kafka.e.brkr", // 273
                "kafka.e.topc", // 274
                "exchange", // 275
                "persistent", // 276
                "tls", // 277
                "virtualHost", // 278
                "guest", // 279
                "DorvaRo (integration)", // 280
                "rabbit.descr", // 281
                "(default)", // 282
                "Host", // 283
                "Port", // 284
                "5672", // 285
                "5671 with TLS", // 286
                "Virtual host", // 287
                "Use TLS", // 288
                "false", // 289
                "Exchange", // 290
                "Exchange to publish to; empty for the default (nameless) one", // 291
                "Routing key", // 292
                "Routing key template with column placeholders; optional", // 293
                "Persistent messages", // 294
                "true", // 295
                "token", // 296
                "pulsar.descr", // 297
                "Service URL", // 298
                "pulsar://localhost:6650", // 299
                "pulsar://host:6650 or pulsar+ssl://host:6651", // 300
                "persistent://public/default/my-topic", // 301
                "Token (JWT)", // 302
                "JWT for token authentication; empty if not used", // 303
                "producerName", // 304
                "Producer name", // 305
                "Empty lets the broker pick", // 306
                "Seconds to wait for the connection and for each send (5 to 600 s).", // 307
                "Engine ", // 308
                " is not supported: no provider is registered for it", // 309
                new string(' ', 1), // 310 (unused)
                new string(' ', 1), // 311 (unused)
                new string(' ', 11), // 312 (unused)
                "(", // 313
                new string(' ', 13), // 314 (unused)
                new string(' ', 8), // 315 (unused)
                new string(' ', 7), // 316 (unused)
                " FROM ", // 317
                " WHERE ", // 318
                "SELECT MAX(", // 319
                ") FROM ", // 320
                new string(' ', 11), // 321 (unused)
                new string(' ', 27), // 322 (unused)
                "'", // 323
                "''", // 324
                new string(' ', 3), // 325 (unused)
                " AND ", // 326
                new string(' ', 10), // 327 (unused)
                " LIMIT ", // 328
                " = ", // 329
                new string(' ', 4), // 330 (unused)
                ", ", // 331
                new string(' ', 5), // 332 (unused)
                "*", // 333
                new string(' ', 12), // 334 (unused)
                " (", // 335
                new string(' ', 9), // 336 (unused)
                "UPDATE ", // 337
                " SET ", // 338
                "TRUNCATE TABLE ", // 339
                new string(' ', 15), // 340 (unused)
                new string(' ', 9), // 341 (unused)
                new string(' ', 19), // 342 (unused)
                new string(' ', 12), // 343 (unused)
                new string(' ', 7), // 344 (unused)
                new string(' ', 7), // 345 (unused)
                new string(' ', 6), // 346 (unused)
                new string(' ', 4), // 347 (unused)
                "ALTER TABLE ", // 348
                new string(' ', 16), // 349 (unused)
                new string(' ', 13), // 350 (unused)
                new string(' ', 13), // 351 (unused)
                new string(' ', 2), // 352 (unused)
                new string(' ', 15), // 353 (unused)
                new string(' ', 16), // 354 (unused)
                new string(' ', 64), // 355 (unused)
                new string(' ', 17), // 356 (unused)
                new string(' ', 13), // 357 (unused)
                new string(' ', 4), // 358 (unused)
                new string(' ', 9), // 359 (unused)
                new string(' ', 9), // 360 (unused)
                new string(' ', 17), // 361 (unused)
                new string(' ', 5), // 362 (unused)
                new string(' ', 372), // 363 (unused)
                new string(' ', 79), // 364 (unused)
            };
            EncodedData = Encoding.UTF8.GetBytes(string.Concat(texts));
        }

        public static string StoredText370() => "Update manifest has no version or no exe entry; the check counts as failed.";
        public static string StoredText371() => "Update check failed: {Error}";
        public static string StoredText372() => "versions.json";
        public static string StoredText373() => "Listing older versions failed: {Error}";
        public static string StoredText374() => "exe";
        public static string StoredText375() => "latest";
        public static string StoredText376() => "Update link request refused: the auth URL is not a trusted HTTPS endpoint.";
        public static string StoredText377() => "User-Agent";
        public static string StoredText378() => "Requesting an update link for format {Format}, version {Version}";
        public static string StoredText379() => "Update link request failed: HTTP {StatusCode} ({Status}), error {Error}";
        public static string StoredText380() => "none";
        public static string StoredText381() => "Update link reply could not be used (bad body or insecure URL).";
        public static string StoredText382() => "Update link issued; expires {ExpiresAt}, {Size} bytes";
        public static string StoredText383() => "Update link request failed: {Error}";
        public static string StoredText384() => "settings.json";
        public static string StoredText385() => "enabled";
        public static string StoredText397() => "statement";
        public static string StoredText398() => ";\n";
        public static string StoredText399() => "DELETE FROM ";
        public static string StoredText400() => "tableName";
        public static string StoredText401() => "schemaName";
        public static string StoredText419() => "1 = 0";
        public static string StoredText420() => "Listing routines is not supported for ";
        public static string StoredText421() => " databases.";
        public static string StoredText422() => "schema_name";
        public static string StoredText423() => "\u001F";
        public static string StoredText424() => "specific_name";
        public static string StoredText425() => "kind";
        public static string StoredText426() => "PROCEDURE";
        public static string StoredText427() => "ordinal_position";
        public static string StoredText428() => "parameter_mode";
        public static string StoredText429() => "IN";
        public static string StoredText430() => "parameter_name";
        public static string StoredText431() => "data_type";
        public static string StoredText432() => "TABLE_NAME";
        public static string StoredText434() => "violation of PRIMARY or UNIQUE KEY constraint";
        public static string StoredText435() => "SYSDBA";
        public static string StoredText436() => "UTF8";
        public static string StoredText441() => "Column '";
        public static string StoredText442() => "' holds binary data, which the MySQL bulk copy cannot load.";
        public static string StoredText443() => "GSS Encryption Mode=Disable";
        public static string StoredText444() => "23505";
        public static string StoredText445() => "integer";
        public static string StoredText446() => "numeric";
        public static string StoredText447() => "int4";
        public static string StoredText448() => "int8";
        public static string StoredText449() => "int2";
        public static string StoredText450() => "real";
        public static string StoredText451() => "bool";
        public static string StoredText452() => "date";
        public static string StoredText453() => "time";
        public static string StoredText454() => "json";
        public static string StoredText455() => "character varying";
        public static string StoredText456() => "serial";
        public static string StoredText457() => "float4";
        public static string StoredText458() => "float8";
        public static string StoredText459() => "character";
        public static string StoredText460() => "bpchar";
        public static string StoredText461() => "bigserial";
        public static string StoredText462() => "citext";
        public static string StoredText463() => "smallserial";
        public static string StoredText464() => "timestamptz";
        public static string StoredText465() => "dec";
        public static string StoredText466() => "jsonb";
        public static string StoredText467() => "bytea";
        public static string StoredText468() => "double precision";
        public static string StoredText469() => "timestamp without time zone";
        public static string StoredText470() => "timestamp with time zone";
        public static string StoredText471() => "time without time zone";
        public static string StoredText472() => "xml";
        public static string StoredText473() => "A fractional value cannot be copied into an integer column.";
        public static string StoredText475() => ",";
        public static string StoredText488() => "HTTP ";
        public static string StoredText491() => "keyspace_name";
        public static string StoredText492() => "table_name";
        public static string StoredText493() => "column_name";
        public static string StoredText494() => "position";
        public static string StoredText495() => "partition_key";
        public static string StoredText496() => "clustering";
        public static string StoredText497() => "type";
        public static string StoredText498() => " = ?";
        public static string StoredText499() => "SELECT column_name, kind, position, type FROM system_schema.columns WHERE keyspace_name = ? AND table_name = ?";
        public static string StoredText500() => "Table ";
        public static string StoredText501() => " has no primary key columns.";
        public static string StoredText502() => "The key must have ";
        public static string StoredText503() => " part(s) separated by '|' (";
        public static string StoredText504() => "), got ";
        public static string StoredText505() => " part(s).";
        public static string StoredText506() => "SELECT * FROM ";
        public static string StoredText507() => "SELECT column_name, kind, position FROM system_schema.columns WHERE keyspace_name = ? AND table_name = ?";
        public static string StoredText508() => "SELECT keyspace_name, table_name FROM system_schema.tables";
        public static string StoredText509() => "|";
        public static string StoredText510() => "SELECT release_version FROM system.local";
        public static string StoredText518() => "SELECT META(d).id AS id, d AS `document` FROM ";
        public static string StoredText519() => " AS d USE KEYS $1";
        public static string StoredText520() => "document";
        public static string StoredText521() => "value";
        public static string StoredText522() => "id";
        public static string StoredText524() => "/pools/default/buckets/";
        public static string StoredText525() => "/scopes";
        public static string StoredText526() => "scopes";
        public static string StoredText527() => "_default";
        public static string StoredText528() => "collections";
        public static string StoredText529() => "metrics";
        public static string StoredText530() => "TRUE";
        public static string StoredText532() => "No index available";
        public static string StoredText534() => "results";
        public static string StoredText535() => " WHERE META(d).id > $after";
        public static string StoredText536() => " AS d";
        public static string StoredText537() => " ORDER BY META(d).id LIMIT ";
        public static string StoredText540() => "A bucket is needed: set the database name or use bucket.scope.collection.";
        public static string StoredText541() => "index";
        public static string StoredText542() => "/_count";
        public static string StoredText543() => "count";
        public static string StoredText544() => "/_doc/";
        public static string StoredText545() => "HTTP 404";
        public static string StoredText546() => "found";
        public static string StoredText547() => "_source";
        public static string StoredText548() => "/_cat/indices?format=json";
        public static string StoredText549() => "/_pit?keep_alive=1m";
        public static string StoredText550() => "id";
        public static string StoredText551() => "Elasticsearch returned no point-in-time id.";
        public static string StoredText552() => "size";
        public static string StoredText553() => "pit";
        public static string StoredText554() => "keep_alive";
        public static string StoredText555() => "1m";
        public static string StoredText556() => "sort";
        public static string StoredText557() => "_shard_doc";
        public static string StoredText558() => "asc";
        public static string StoredText559() => "track_total_hits";
        public static string StoredText560() => "search_after";
        public static string StoredText561() => "/_search";
        public static string StoredText562() => "pit_id";
        public static string StoredText563() => "hits";
        public static string StoredText564() => "/_pit";
        public static string StoredText565() => "system.";
        public static string StoredText566() => "ping";
        public static string StoredText567() => ": ";
        public static string StoredText568() => "member";
        public static string StoredText569() => "score";
        public static string StoredText570() => "values";
        public static string StoredText571() => ":*";
        public static string StoredText572() => "ssl";
        public static string StoredText573() => "ttl";
        public static string StoredText584() => "dest.kafka.e.status";
        public static string StoredText585() => " [";
        public static string StoredText586() => "] @";
        public static string StoredText587() => "utf-8";
        public static string StoredText588() => "dest.rabbit.e.unreachable";
        public static string StoredText589() => "dest.rabbit.e.channel";
        public static string StoredText590() => "ack";
        public static string StoredText591() => "dest.rabbit.e.unroutable";
        public static string StoredText592() => "dest.rabbit.e.nack";
        public static string StoredText593() => "dest.broker.e.timeout";
        public static string StoredText594() => "dest.rabbit.e.closed";
        public static string StoredText595() => "dest.rabbit.e.interrupted";
        public static string StoredText596() => "dest.rabbit.e.io";
        public static string StoredText597() => "dest.rabbit.e.test";
        public static string StoredText600() => "dest.pulsar.e.send";
        public static string FetchString738() => ", true)";
        public static string FetchString800() => "The routine takes ";
        public static string FetchString801() => " argument(s) but ";
        public static string FetchString802() => " value(s) were given.";
        public static string FetchString803() => "SELECT rdb$get_context('SYSTEM', 'ENGINE_VERSION') FROM rdb$database";
        public static string FetchString804() => "SELECT TRIM(rf.RDB$FIELD_NAME), TRIM(rf.RDB$GENERATOR_NAME), g.RDB$GENERATOR_INCREMENT FROM RDB$RELATION_FIELDS rf JOIN RDB$GENERATORS g ON g.RDB$GENERATOR_NAME = rf.RDB$GENERATOR_NAME WHERE rf.RDB$RELATION_NAME = @rel AND rf.RDB$IDENTITY_TYPE IS NOT NULL";
        public static string FetchString805() => "@rel";
        public static string FetchString806() => "SELECT GEN_ID(\"";
        public static string FetchString807() => "\", 0) FROM RDB$DATABASE";
        public static string FetchString810() => "SELECT TRIM(RDB$TRIGGER_NAME) FROM RDB$TRIGGERS WHERE RDB$RELATION_NAME = @rel AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0 AND COALESCE(RDB$TRIGGER_INACTIVE, 0) = 0 ORDER BY RDB$TRIGGER_SEQUENCE, RDB$TRIGGER_NAME";
        public static string FetchString811() => "SELECT DISTINCT TRIM(d.RDB$DEPENDED_ON_NAME) FROM RDB$DEPENDENCIES d JOIN RDB$TRIGGERS t ON t.RDB$TRIGGER_NAME = d.RDB$DEPENDENT_NAME WHERE t.RDB$RELATION_NAME = @rel AND d.RDB$DEPENDENT_TYPE = 2 AND d.RDB$DEPENDED_ON_TYPE = 14 AND COALESCE(t.RDB$TRIGGER_INACTIVE, 0) = 0";
        public static string FetchString812() => "SELECT GEN_ID(";
        public static string FetchString813() => ", 0) FROM RDB$DATABASE";
        public static string FetchString814() => "SET GENERATOR ";
        public static string FetchString815() => " TO ";
        public static string FetchString816() => "SELECT TRIM(fk.RDB$RELATION_NAME) || '.' || TRIM(fk.RDB$CONSTRAINT_NAME) FROM RDB$RELATION_CONSTRAINTS fk JOIN RDB$REF_CONSTRAINTS rc ON rc.RDB$CONSTRAINT_NAME = fk.RDB$CONSTRAINT_NAME JOIN RDB$RELATION_CONSTRAINTS pk ON pk.RDB$CONSTRAINT_NAME = rc.RDB$CONST_NAME_UQ WHERE fk.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' AND pk.RDB$RELATION_NAME = @rel";
        public static string FetchString817() => "MySqlBulkCopy inserted ";
        public static string FetchString818() => " of ";
        public static string FetchString819() => " rows with ";
        public static string FetchString820() => " warning(s); the batch was rolled back.";
        public static string FetchString821() => "SELECT c.COLUMN_NAME, c.GENERATION_TYPE, s.LAST_NUMBER, s.INCREMENT_BY FROM ALL_TAB_IDENTITY_COLS c JOIN ALL_SEQUENCES s ON s.SEQUENCE_OWNER = c.OWNER AND s.SEQUENCE_NAME = c.SEQUENCE_NAME WHERE c.OWNER = NVL(:owner, USER) AND c.TABLE_NAME = :tname";
        public static string FetchString822() => "owner";
        public static string FetchString823() => "tname";
        public static string FetchString824() => "ALWAYS";
        public static string FetchString825() => " BY DEFAULT";
        public static string FetchString826() => " ALWAYS";
        public static string FetchString827() => " MODIFY ";
        public static string FetchString828() => " GENERATED";
        public static string FetchString829() => " AS IDENTITY (START WITH LIMIT VALUE)";
        public static string FetchString830() => "SELECT TRIGGER_NAME FROM ALL_TRIGGERS WHERE TABLE_OWNER = NVL(:owner, USER) AND TABLE_NAME = :tname AND STATUS = 'ENABLED' ORDER BY TRIGGER_NAME";
        public static string FetchString831() => "SELECT DISTINCT s.SEQUENCE_OWNER, s.SEQUENCE_NAME, s.LAST_NUMBER, s.INCREMENT_BY FROM ALL_TRIGGERS t JOIN ALL_DEPENDENCIES d ON d.OWNER = t.OWNER AND d.NAME = t.TRIGGER_NAME AND d.TYPE = 'TRIGGER' AND d.REFERENCED_TYPE = 'SEQUENCE' JOIN ALL_SEQUENCES s ON s.SEQUENCE_OWNER = d.REFERENCED_OWNER AND s.SEQUENCE_NAME = d.REFERENCED_NAME WHERE t.TABLE_OWNER = NVL(:owner, USER) AND t.TABLE_NAME = :tname AND t.STATUS = 'ENABLED'";
        public static string FetchString832() => "ALTER SEQUENCE ";
        public static string FetchString833() => " RESTART START WITH ";
        public static string FetchString834() => "SELECT COLUMN_NAME FROM ALL_TAB_IDENTITY_COLS WHERE OWNER = NVL(:owner, USER) AND TABLE_NAME = :tname AND GENERATION_TYPE = 'ALWAYS'";
        public static string FetchString835() => "COPY ";
        public static string FetchString836() => ") FROM STDIN (FORMAT BINARY)";
        public static string FetchString837() => "SELECT a.attname, pg_get_serial_sequence(@rel, a.attname) FROM pg_attribute a WHERE a.attrelid = to_regclass(@rel) AND a.attnum > 0 AND NOT a.attisdropped AND pg_get_serial_sequence(@rel, a.attname) IS NOT NULL";
        public static string FetchString838() => "SELECT m FROM (SELECT MAX(";
        public static string FetchString839() => ") AS m FROM ";
        public static string FetchString840() => ") t WHERE m > COALESCE(pg_sequence_last_value(CAST(@seq AS regclass)), 0)";
        public static string FetchString841() => "@seq";
        public static string FetchString842() => "SELECT setval('";
        public static string FetchString843() => "', ";
        public static string FetchString844() => "USER-DEFINED";
        public static string FetchString845() => "The table has a user-defined column type; binary COPY is not used.";
        public static string FetchString846() => "SHOW TimeZone";
        public static string FetchString847() => "The session time zone '";
        public static string FetchString848() => "' is not known on this machine.";
        public static string FetchString849() => "dorvaro_stage_";
        public static string FetchString850() => "CREATE TEMP TABLE ";
        public static string FetchString851() => " ON COMMIT DROP AS SELECT ";
        public static string FetchString852() => " WITH NO DATA";
        public static string FetchString853() => "42501";
        public static string FetchString865() => "VALUES (";
        public static string FetchString866() => " AS d USE KEYS ";
        public static string FetchString867() => "UPSERT INTO ";
        public static string FetchString868() => " (KEY, VALUE) ";
        public static string FetchString869() => "dest.couchbase.e.nocollection";
        public static string FetchString870() => "SELECT RAW META(d).id FROM ";
        public static string FetchString871() => "SELECT RAW d FROM ";
        public static string FetchString872() => " AS d LIMIT 100";
        public static string FetchString873() => "Clearing ";
        public static string FetchString874() => " needs an index on it (for example CREATE PRIMARY INDEX); none is available.";
        public static string FetchString875() => "status";
        public static string FetchString876() => "success";
        public static string FetchString877() => "Couchbase write failed: ";
        public static string FetchString878() => "errors";
        public static string FetchString879() => "create";
        public static string FetchString880() => "update";
        public static string FetchString881() => "doc";
        public static string FetchString882() => "/_bulk";
        public static string FetchString883() => "application/x-ndjson";
        public static string FetchString884() => "items";
        public static string FetchString885() => "error";
        public static string FetchString886() => "reason";
        public static string FetchString887() => "Elasticsearch rejected document ";
        public static string FetchString888() => "/_mget";
        public static string FetchString889() => "ids";
        public static string FetchString890() => "docs";
        public static string FetchString891() => "/_delete_by_query?conflicts=proceed";
        public static string FetchString892() => "query";
        public static string FetchString893() => "match_all";
        public static string FetchString894() => "$setOnInsert";
        public static string FetchString895() => "$set";
        public static string FetchString898() => "SELECT count(*) FROM ";
        public static string FetchString899() => " WHERE hypertable_name = @tbl AND hypertable_schema = COALESCE(@sch, current_schema())";
        public static string FetchString900() => "tbl";
        public static string FetchString901() => "sch";
        public static string FetchString902() => "timescaledb_information.hypertables";
        public static string FetchString903() => "dest.timescale.e.upsertKey";
        public static string FetchString904() => "timescaledb_information.chunks";
        public static string FetchString905() => " AND is_compressed";
    }
}
