/*
 * Generates a source script for one table or view from its column schema, not from row data.
 * WriteColumnsAsync builds the whole text in memory through BuildHeader and writes it once to a
 * UTF-8 stream. BuildHeader picks a key column and derives a type name and a file name from the
 * object name. It asks the ISqlDialect for quoting, the parameter prefix and a count expression to
 * build select, count, select-by-key, insert, update and delete statements. These statements,
 * further generated sections and two column blocks are assembled from LocalizedStrings fragments.
 * Insert and update parameters are numbered by position, so the SQL placeholders and the parameter
 * lines agree.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text;
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Resources;

namespace DataExport;

/// <summary>
/// Implements IRowWriter but produces its output from the schema alone. Its only state is the
/// writer and the values captured in the constructor, and each WriteColumnsAsync call appends a
/// full script.
/// </summary>
internal sealed class ScriptWriter : IRowWriter, IAsyncDisposable
{
    /// <summary>
    /// Created over the caller's stream with a byte order mark. Disposing it in DisposeAsync also
    /// closes that stream, because the StreamWriter is not told to leave it open.
    /// </summary>
    private readonly StreamWriter _writer;
    private readonly ISqlDialect _dialect;
    /// <summary>
    /// Trimmed object name, possibly schema-qualified. The part after the last dot names the
    /// generated type and file, while the full value is quoted as the table identifier.
    /// </summary>
    private readonly string _table;
    /// <summary>
    /// Fallback key, used only when no column is flagged IsPrimaryKey. A null argument becomes
    /// LocalizedStrings.h().
    /// </summary>
    private readonly string _keyColumn;
    private readonly ExportManifest _context;

    /// <summary>
    /// Reports false because WriteRowAsync ignores rows, so the output depends only on the columns
    /// given to WriteColumnsAsync.
    /// </summary>
    public bool NeedsRows => false;

    public ScriptWriter(Stream stream, ISqlDialect dialect, string objectName, string keyColumn, ExportManifest context)
    {
        _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)) { NewLine = LocalizedStrings.Bi() };
        _dialect = dialect;
        // Null, blank or whitespace-only names fall back to LocalizedStrings.hk(), so the later
        // Contains and LastIndexOf calls never see null.
        _table = string.IsNullOrWhiteSpace(objectName) ? LocalizedStrings.hk() : objectName.Trim();
        _keyColumn = keyColumn?.Trim() ?? LocalizedStrings.h();
        _context = context;
    }

    public async Task WriteColumnsAsync(IReadOnlyList<ColumnSchema> columns, CancellationToken cancellationToken)
    {
        // The text is built fully in a StringBuilder before any write, so an exception in
        // BuildHeader leaves nothing written to the stream.
        await _writer.WriteAsync(BuildHeader(columns)).ConfigureAwait(false);
    }

    private string BuildHeader(IReadOnlyList<ColumnSchema> columns)
    {
        // The key is chosen in this order: the first column flagged IsPrimaryKey, then the
        // constructor's key if it is non-empty, then the first column, then LocalizedStrings.nN()
        // for an empty list. Example: with columns Id and Name, neither flagged, and the key
        // argument " Code ", the key is Code.
        var keyColumn = columns.FirstOrDefault(column => column.IsPrimaryKey)?.ColumnName
                        ?? (_keyColumn.Length > 0 ? _keyColumn : columns.Count > 0 ? columns[0].ColumnName : LocalizedStrings.nN());
        // Example: "sales.orders" passes "orders" to PascalCase, while a name without a dot is
        // used whole.
        var typeName = PascalCase(_table.Contains('.') ? _table[(_table.LastIndexOf('.') + 1)..] : _table);
        var scriptFileName = ToScriptFileName(_table);
        // If the chosen key matches no column (compared case-insensitively), a synthetic key
        // column typed LocalizedStrings.Kl() stands in, so AppendMethods always has a key type.
        var primaryKeyColumn = columns.FirstOrDefault(column => column.ColumnName.Equals(keyColumn, StringComparison.OrdinalIgnoreCase))
                               ?? new ColumnSchema
                               {
                                   ColumnName = keyColumn,
                                   DataType = LocalizedStrings.Kl(),
                                   IsPrimaryKey = true
                               };
        // Update columns exclude identity columns and the key, because the key is bound only
        // through the trailing FP() placeholder. Example: with Id (identity, key), Name and Price,
        // both the insert and update lists are Name, Price. With a non-identity key Code, insert
        // keeps Code but update drops it.
        var updateColumns = columns
            .Where(column => !column.IsIdentity && !column.ColumnName.Equals(keyColumn, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var insertColumns = columns.Where(column => !column.IsIdentity).ToList();
        var tableIdentifier = _dialect.QuoteIdentifier(_table);
        var keyIdentifier = _dialect.QuoteIdentifier(keyColumn);
        // This column list feeds the select statements and includes identity columns, unlike the
        // insert and update lists.
        var columnList = string.Join(LocalizedStrings.j(), columns.Select(QuoteIdentifier));
        var selectSql = BuildSelectSql(tableIdentifier, keyIdentifier, columnList);
        var insertSql = BuildInsertSql(tableIdentifier, insertColumns);
        var updateSql = BuildUpdateSql(tableIdentifier, keyIdentifier, updateColumns);
        // Select-by-key and delete use the same key fragment as BuildUpdateSql, so all three bind
        // the key through the FP() placeholder name.
        var selectByKeySql = $"{LocalizedStrings.EY()}{columnList}{LocalizedStrings.Ey()}{tableIdentifier}{LocalizedStrings.Vw()}{keyIdentifier}{LocalizedStrings.CU()}{Placeholder(LocalizedStrings.FP())}";
        var deleteByKeySql = $"{LocalizedStrings.ve()}{tableIdentifier}{LocalizedStrings.Vw()}{keyIdentifier}{LocalizedStrings.CU()}{Placeholder(LocalizedStrings.FP())}";
        // Only Oracle returns a Reopen value that differs from its terminator. Every other target,
        // and the default, uses one value for both.
        var (beginTerminator, keepAlive, reopen) = TargetStatements(_dialect.TargetType);

        var script = new StringBuilder();
        // ReportWriter.WriteBlock writes first, given the manifest and the table name, ahead of
        // the fixed template lines.
        ReportWriter.WriteBlock(script, LocalizedStrings.wa(), LocalizedStrings.wB(), LocalizedStrings.wb(), _context, LocalizedStrings.amD() + _table, LocalizedStrings.amd(), true);
        script.AppendLine(LocalizedStrings.wa());
        script.AppendLine(LocalizedStrings.amE());
        script.AppendLine(LocalizedStrings.ame());
        script.AppendLine($"{LocalizedStrings.amF()}{reopen}");
        script.AppendLine(LocalizedStrings.amf());
        script.AppendLine(LocalizedStrings.wB());
        script.AppendLine(LocalizedStrings.amG());
        script.AppendLine($"{LocalizedStrings.amg()}{DialectToken(_dialect.TargetType)}{LocalizedStrings.BT()}");
        script.AppendLine(LocalizedStrings.amH());
        script.AppendLine(LocalizedStrings.amh());
        script.AppendLine(LocalizedStrings.wb());
        script.AppendLine(LocalizedStrings.aMm());
        script.AppendLine(LocalizedStrings.akm());
        script.AppendLine(LocalizedStrings.amI());
        script.AppendLine(LocalizedStrings.ami());
        script.AppendLine(LocalizedStrings.amJ());
        script.AppendLine(LocalizedStrings.amj());
        script.AppendLine(LocalizedStrings.amK());
        script.AppendLine(LocalizedStrings.amk());
        script.AppendLine($"{LocalizedStrings.akn()}{beginTerminator}{LocalizedStrings.BF()}");
        script.AppendLine();
        script.AppendLine(LocalizedStrings.amL());
        script.AppendLine(LocalizedStrings.aml());
        script.AppendLine(LocalizedStrings.amM());
        script.AppendLine(LocalizedStrings.amm());
        script.AppendLine(LocalizedStrings.amN());
        script.AppendLine(LocalizedStrings.gT());
        script.AppendLine(LocalizedStrings.amn());
        script.AppendLine(LocalizedStrings.amO());
        script.AppendLine(LocalizedStrings.amo());
        script.AppendLine(LocalizedStrings.amP());
        script.AppendLine($"{LocalizedStrings.amp()}{keepAlive}{LocalizedStrings.amQ()}");
        script.AppendLine();
        script.AppendLine(LocalizedStrings.amq());
        script.AppendLine(LocalizedStrings.amR());
        script.AppendLine(LocalizedStrings.gT());
        script.AppendLine(LocalizedStrings.amr());
        script.AppendLine(LocalizedStrings.amS());
        script.AppendLine(LocalizedStrings.gU());
        script.AppendLine(LocalizedStrings.ams());
        script.AppendLine(LocalizedStrings.amT());
        script.AppendLine(LocalizedStrings.amt());
        script.AppendLine();
        script.AppendLine(LocalizedStrings.amU());
        script.AppendLine(LocalizedStrings.amu());
        script.AppendLine();
        // The file name and type name are substituted here and again throughout the later
        // sections, so both derivations must stay the same for a given table.
        script.AppendLine($"{LocalizedStrings.amV()}{scriptFileName}{LocalizedStrings.tO()}");
        script.AppendLine($"{LocalizedStrings.amv()}{typeName}{LocalizedStrings.tO()}");
        script.AppendLine(LocalizedStrings.amW());
        script.AppendLine(LocalizedStrings.amw());
        script.AppendLine();
        script.AppendLine($"{LocalizedStrings.amX()}{typeName}{LocalizedStrings.amx()}{typeName}{LocalizedStrings.amY()}");
        script.AppendLine($"{LocalizedStrings.amy()}{typeName}{LocalizedStrings.amZ()}{typeName}{LocalizedStrings.amz()}");
        script.AppendLine($"{LocalizedStrings.aNA()}{typeName}{LocalizedStrings.aNa()}{typeName}{LocalizedStrings.aNB()}");
        script.AppendLine($"{LocalizedStrings.aNb()}{typeName}{LocalizedStrings.aNC()}{typeName}{LocalizedStrings.aNc()}");
        script.AppendLine($"{LocalizedStrings.aND()}{typeName}{LocalizedStrings.aNd()}{typeName}{LocalizedStrings.aNE()}");
        script.AppendLine();
        // The three helper sections go in this order between the fixed preamble and the two
        // closing lines.
        AppendSqlConstants(script, selectSql, selectByKeySql, insertSql, updateSql, deleteByKeySql);
        AppendMethods(script, typeName, scriptFileName, primaryKeyColumn, columns, insertColumns, updateColumns);
        AppendColumnSets(script, typeName, insertColumns, updateColumns);
        script.AppendLine(LocalizedStrings.aNe());
        script.AppendLine(LocalizedStrings.aNF());

        return script.ToString();
    }

    private void AppendSqlConstants(
        StringBuilder builder,
        string selectSql,
        string selectByKeySql,
        string insertSql,
        string updateSql,
        string deleteByKeySql)
    {
        // Each SQL text passes through EscapeSql, so it lands in the script as a BT()-wrapped
        // literal with its special sequences replaced.
        builder.AppendLine($"{LocalizedStrings.aNf()}{EscapeSql(selectSql)}{LocalizedStrings.BF()}");
        // The count statement is built here, not in BuildHeader, from the dialect's
        // CountExpression and the same EY()/Ey() fragments the selects use.
        builder.AppendLine($"{LocalizedStrings.aNG()}{EscapeSql(LocalizedStrings.EY() + _dialect.CountExpression + LocalizedStrings.Ey() + _dialect.QuoteIdentifier(_table))}{LocalizedStrings.BF()}");
        builder.AppendLine($"{LocalizedStrings.aNg()}{EscapeSql(selectByKeySql)}{LocalizedStrings.BF()}");
        builder.AppendLine($"{LocalizedStrings.aNH()}{EscapeSql(insertSql)}{LocalizedStrings.BF()}");
        builder.AppendLine($"{LocalizedStrings.aNh()}{EscapeSql(updateSql)}{LocalizedStrings.BF()}");
        builder.AppendLine($"{LocalizedStrings.aNI()}{EscapeSql(deleteByKeySql)}{LocalizedStrings.BF()}");
        builder.AppendLine();
    }

    private void AppendMethods(
        StringBuilder builder,
        string typeName,
        string scriptFileName,
        ColumnSchema primaryKeyColumn,
        IReadOnlyList<ColumnSchema> columns,
        IReadOnlyList<ColumnSchema> insertColumns,
        IReadOnlyList<ColumnSchema> updateColumns)
    {
        // The key type drops any trailing '?' and, unlike DataTypeName, adds no gI() suffix.
        var keyType = DataTypeNameWithoutNullPolicy(primaryKeyColumn);
        builder.AppendLine($"{LocalizedStrings.aNi()}{typeName}{LocalizedStrings.aNJ()}");
        builder.AppendLine(LocalizedStrings.gT());
        builder.AppendLine(LocalizedStrings.aNj());
        builder.AppendLine(LocalizedStrings.aNK());
        builder.AppendLine(LocalizedStrings.aNk());
        builder.AppendLine(LocalizedStrings.aNL());
        builder.AppendLine(LocalizedStrings.aNl());
        builder.AppendLine(LocalizedStrings.aNM());
        builder.AppendLine(LocalizedStrings.aNm());
        builder.AppendLine(LocalizedStrings.aNN());
        builder.AppendLine(LocalizedStrings.aNn());
        builder.AppendLine(LocalizedStrings.aNO());
        builder.AppendLine(LocalizedStrings.gU());
        builder.AppendLine();
        builder.AppendLine($"{LocalizedStrings.aNo()}{typeName}{LocalizedStrings.aNP()}{keyType}{LocalizedStrings.aNp()}");
        builder.AppendLine(LocalizedStrings.gT());
        builder.AppendLine(LocalizedStrings.aNj());
        builder.AppendLine(LocalizedStrings.aNK());
        builder.AppendLine(LocalizedStrings.aNQ());
        builder.AppendLine(LocalizedStrings.aNq());
        builder.AppendLine(LocalizedStrings.aNR());
        builder.AppendLine(LocalizedStrings.aNr());
        builder.AppendLine(LocalizedStrings.gU());
        builder.AppendLine();
        builder.AppendLine($"{LocalizedStrings.aNS()}{typeName}{LocalizedStrings.aNs()}{typeName}{LocalizedStrings.aNT()}");
        builder.AppendLine(LocalizedStrings.gT());
        builder.AppendLine(LocalizedStrings.aNj());
        builder.AppendLine(LocalizedStrings.aNK());
        builder.AppendLine(LocalizedStrings.aNt());
        // Insert parameter lines follow insertColumns in order from index 0, matching the
        // anT()-numbered placeholders in BuildInsertSql.
        AppendParameterLines(builder, insertColumns, LocalizedStrings.aNU());
        builder.AppendLine(LocalizedStrings.aNu());
        builder.AppendLine($"{LocalizedStrings.aNV()}{scriptFileName}{LocalizedStrings.aNv()}");
        builder.AppendLine(LocalizedStrings.gU());
        builder.AppendLine();
        builder.AppendLine($"{LocalizedStrings.aNW()}{typeName}{LocalizedStrings.aNP()}{keyType}{LocalizedStrings.aNw()}{typeName}{LocalizedStrings.aNT()}");
        builder.AppendLine(LocalizedStrings.gT());
        builder.AppendLine(LocalizedStrings.aNj());
        builder.AppendLine(LocalizedStrings.aNK());
        builder.AppendLine(LocalizedStrings.aNX());
        // Update parameter lines use updateColumns positions, which match Pair's placeholders in
        // BuildUpdateSql. The key is not among them.
        AppendParameterLines(builder, updateColumns, LocalizedStrings.aNU());
        builder.AppendLine(LocalizedStrings.aNq());
        builder.AppendLine(LocalizedStrings.aNu());
        builder.AppendLine(LocalizedStrings.aNx());
        builder.AppendLine(LocalizedStrings.gU());
        builder.AppendLine();
        builder.AppendLine($"{LocalizedStrings.aNY()}{typeName}{LocalizedStrings.aNP()}{keyType}{LocalizedStrings.aNp()}");
        builder.AppendLine(LocalizedStrings.gT());
        builder.AppendLine(LocalizedStrings.aNj());
        builder.AppendLine(LocalizedStrings.aNK());
        builder.AppendLine(LocalizedStrings.aNy());
        builder.AppendLine(LocalizedStrings.aNq());
        builder.AppendLine(LocalizedStrings.aNu());
        builder.AppendLine(LocalizedStrings.aNx());
        builder.AppendLine(LocalizedStrings.gU());
        builder.AppendLine();
        builder.AppendLine(LocalizedStrings.aNZ());
        builder.AppendLine(LocalizedStrings.aNz());
        builder.AppendLine(LocalizedStrings.anA());
        builder.AppendLine();
        builder.AppendLine(LocalizedStrings.ana());
        builder.AppendLine(LocalizedStrings.gT());
        builder.AppendLine(LocalizedStrings.anB());
        // The dialect's parameter prefix is embedded as an escaped literal. It is the same prefix
        // that Placeholder puts in front of every placeholder name.
        builder.AppendLine($"{LocalizedStrings.anb()}{EscapeSql(_dialect.ParameterPrefix)}{LocalizedStrings.anC()}");
        builder.AppendLine(LocalizedStrings.anc());
        builder.AppendLine(LocalizedStrings.anD());
        builder.AppendLine(LocalizedStrings.@and());
        builder.AppendLine(LocalizedStrings.gU());
        builder.AppendLine();
        builder.AppendLine(LocalizedStrings.anE());
        builder.AppendLine(LocalizedStrings.gT());
        builder.AppendLine(LocalizedStrings.ane());
        builder.AppendLine(LocalizedStrings.aNR());
        builder.AppendLine(LocalizedStrings.anF());
        builder.AppendLine(LocalizedStrings.anf());
        builder.AppendLine(LocalizedStrings.gU());
        builder.AppendLine();
        builder.AppendLine(LocalizedStrings.anG());
        builder.AppendLine(LocalizedStrings.gT());
        builder.AppendLine(LocalizedStrings.ang());
        builder.AppendLine(LocalizedStrings.anH());
        builder.AppendLine(LocalizedStrings.anh());
        builder.AppendLine(LocalizedStrings.gU());
        builder.AppendLine();
        builder.AppendLine(LocalizedStrings.anI());
        builder.AppendLine();
    }

    private static void AppendParameterLines(StringBuilder builder, IReadOnlyList<ColumnSchema> columns, string source)
    {
        // The index is the position in the given list, starting at 0, so this list must be the one
        // passed to BuildInsertSql or BuildUpdateSql for the numbers to agree.
        foreach (var (column, index) in columns.Select((column, index) => (column, index)))
        {
            builder.AppendLine($"{LocalizedStrings.ani()}{index}{LocalizedStrings.anJ()}{source}{LocalizedStrings.EV()}{IdentifierNames.Sanitize(column.ColumnName)}{LocalizedStrings.aly()}");
        }
    }

    private static void AppendColumnSets(
        StringBuilder builder,
        string typeName,
        IReadOnlyList<ColumnSchema> insertColumns,
        IReadOnlyList<ColumnSchema> updateColumns)
    {
        // The insert block lists insertColumns and the update block lists updateColumns, so
        // identity columns appear in neither.
        AppendColumnBlock(builder, LocalizedStrings.anj() + typeName + LocalizedStrings.anK(), insertColumns);
        builder.AppendLine();
        AppendColumnBlock(builder, LocalizedStrings.ank() + typeName + LocalizedStrings.anK(), updateColumns);
        builder.AppendLine();
    }

    private static void AppendColumnBlock(StringBuilder builder, string header, IReadOnlyList<ColumnSchema> columns)
    {
        builder.AppendLine($"{LocalizedStrings.anL()}{header}{LocalizedStrings.bG()}");
        // Each column gets an optional attribute line and then a type-and-name line. The last
        // column ends with aly() and the others with CV(). Example: three columns end with CV(),
        // CV(), aly().
        for (var index = 0; index < columns.Count; index++)
        {
            var column = columns[index];
            var attributes = BuildColumnAttributes(column);
            if (attributes.Length > 0)
                builder.Append(LocalizedStrings.tI()).Append(attributes).AppendLine();

            builder.Append(LocalizedStrings.tI()).Append(DataTypeName(column)).Append(' ').Append(IdentifierNames.Sanitize(column.ColumnName));
            builder.AppendLine(index == columns.Count - 1 ? LocalizedStrings.aly() : LocalizedStrings.CV());
        }

        // An empty list still gets the closing aly() that the loop would otherwise write after its
        // last column.
        if (columns.Count == 0)
            builder.AppendLine(LocalizedStrings.aly());
    }

    private string BuildSelectSql(string tableIdentifier, string keyIdentifier, string columnList)
    {
        // Placeholder order differs by target. SqlServer and Oracle put xN() before xm(). Firebird
        // uses xN() twice and then xm(). Every other target puts xm() before xN().
        return _dialect.TargetType switch
        {
            DatabaseType.SqlServer or DatabaseType.OracleDatabase => $"{LocalizedStrings.EY()}{columnList}{LocalizedStrings.Ey()}{tableIdentifier}{LocalizedStrings.uq()}{keyIdentifier}{LocalizedStrings.uR()}{Placeholder(LocalizedStrings.xN())}{LocalizedStrings.ur()}{Placeholder(LocalizedStrings.xm())}{LocalizedStrings.uS()}",
            DatabaseType.Firebird => $"{LocalizedStrings.EY()}{columnList}{LocalizedStrings.Ey()}{tableIdentifier}{LocalizedStrings.uq()}{keyIdentifier}{LocalizedStrings.anl()}{Placeholder(LocalizedStrings.xN())}{LocalizedStrings.anM()}{Placeholder(LocalizedStrings.xN())}{LocalizedStrings.anm()}{Placeholder(LocalizedStrings.xm())}{LocalizedStrings.bg()}",
            _ => $"{LocalizedStrings.EY()}{columnList}{LocalizedStrings.Ey()}{tableIdentifier}{LocalizedStrings.uq()}{keyIdentifier}{LocalizedStrings.uu()}{Placeholder(LocalizedStrings.xm())}{LocalizedStrings.uR()}{Placeholder(LocalizedStrings.xN())}"
        };
    }

    private string BuildInsertSql(string tableIdentifier, List<ColumnSchema> insertColumns)
    {
        // With no insertable columns, for example a table whose only column is an identity, MySQL
        // and MariaDB get the anN() ending and other targets get afc().
        if (insertColumns.Count == 0)
        {
            return _dialect.TargetType is DatabaseType.MySql or DatabaseType.MariaDb
                ? LocalizedStrings.VG() + tableIdentifier + LocalizedStrings.anN()
                : LocalizedStrings.VG() + tableIdentifier + LocalizedStrings.afc();
        }

        // The column list and the placeholders come from the same insertColumns sequence, so the
        // k-th quoted column pairs with the placeholder numbered k.
        return $"{LocalizedStrings.VG()}{tableIdentifier}{LocalizedStrings.DK()}{string.Join(LocalizedStrings.j(), insertColumns.Select(QuoteIdentifier))}{LocalizedStrings.Vg()}{string.Join(LocalizedStrings.j(), insertColumns.Select((column, index) => Placeholder(column, index)))}{LocalizedStrings.bg()}";
    }

    private string BuildUpdateSql(string tableIdentifier, string keyIdentifier, List<ColumnSchema> updateColumns)
    {
        // With no updatable columns, the update text is LocalizedStrings.h(), which
        // AppendSqlConstants still escapes and emits.
        if (updateColumns.Count == 0)
            return LocalizedStrings.h();

        return $"{LocalizedStrings.VZ()}{tableIdentifier}{LocalizedStrings.Vz()}{string.Join(LocalizedStrings.j(), updateColumns.Select((column, index) => Pair(column, index)))}{LocalizedStrings.Vw()}{keyIdentifier}{LocalizedStrings.CU()}{Placeholder(LocalizedStrings.FP())}";
    }

    /// <summary>
    /// Prefix and name are concatenated as they are; the name is neither quoted nor checked.
    /// </summary>
    private string Placeholder(string paramName) => _dialect.ParameterPrefix + paramName;

    private static string BuildColumnAttributes(ColumnSchema column)
    {
        var attributes = new List<string>();
        if (!column.IsNullable)
            attributes.Add(LocalizedStrings.ann());

        // Length attributes are limited to 1 through 10000. Example: a non-nullable column with
        // MaxLength 50 yields ann() and anO()50aMq(), joined by Cm(). MaxLength 0, null or 20000
        // adds nothing for length.
        if (column.MaxLength is int maxLength && maxLength > 0 && maxLength <= 10000)
            attributes.Add($"{LocalizedStrings.anO()}{column.MaxLength.Value}{LocalizedStrings.aMq()}");

        return string.Join(LocalizedStrings.Cm(), attributes);
    }

    /// <summary>
    /// TrimEnd removes every trailing '?' from the mapped type and then appends gI(), whatever the
    /// column's IsNullable.
    /// </summary>
    private static string DataTypeName(ColumnSchema column) =>
        ColumnTypeMapper.MapSqlType(column).TrimEnd('?') + LocalizedStrings.gI();

    /// <summary>
    /// The same mapping without the gI() suffix, used only for the key type.
    /// </summary>
    private static string DataTypeNameWithoutNullPolicy(ColumnSchema column) =>
        ColumnTypeMapper.MapSqlType(column).TrimEnd('?');

    private static (string Terminator, string KeepAlive, string Reopen) TargetStatements(DatabaseType targetType)
    {
        return targetType switch
        {
            DatabaseType.SqlServer => (LocalizedStrings.alb(), LocalizedStrings.alC(), LocalizedStrings.alb()),
            DatabaseType.PostgreSql => (LocalizedStrings.alD(), LocalizedStrings.ald(), LocalizedStrings.alD()),
            DatabaseType.MySql or DatabaseType.MariaDb => (LocalizedStrings.ale(), LocalizedStrings.alF(), LocalizedStrings.ale()),
            DatabaseType.Sqlite => (LocalizedStrings.alG(), LocalizedStrings.alg(), LocalizedStrings.alG()),
            DatabaseType.OracleDatabase => (LocalizedStrings.alh(), LocalizedStrings.alI(), LocalizedStrings.alJ()),
            DatabaseType.Firebird => (LocalizedStrings.alj(), LocalizedStrings.alK(), LocalizedStrings.alj()),
            DatabaseType.Iris or DatabaseType.Cache => (LocalizedStrings.alL(), LocalizedStrings.all(), LocalizedStrings.alL()),
            _ => (LocalizedStrings.alb(), LocalizedStrings.alC(), LocalizedStrings.alb())
        };
    }

    /// <summary>
    /// Unknown targets get anS(), unlike TargetStatements, whose default reuses the SqlServer
    /// values.
    /// </summary>
    private static string DialectToken(DatabaseType type)
    {
        return type switch
        {
            DatabaseType.Sqlite => LocalizedStrings.ano(),
            DatabaseType.PostgreSql => LocalizedStrings.anP(),
            DatabaseType.SqlServer => LocalizedStrings.anp(),
            DatabaseType.MySql or DatabaseType.MariaDb => LocalizedStrings.anQ(),
            DatabaseType.OracleDatabase => LocalizedStrings.anq(),
            DatabaseType.Firebird => LocalizedStrings.anR(),
            DatabaseType.Iris or DatabaseType.Cache => LocalizedStrings.anr(),
            _ => LocalizedStrings.anS()
        };
    }

    /// <summary>
    /// 把表名 / 视图名 / 对象名里所有非字母非数字的字符统一替换成 <c>-</c>，字母转小写。
    /// </summary>
    private static string ToScriptFileName(string objectName)
    {
        // Only the part after the last dot counts, and leading and trailing dashes are trimmed.
        // Example: "dbo.Order Items" gives "order-items", while "dbo.__" becomes "--", trims to
        // nothing and falls back to Xb().
        string core = objectName.Contains('.') ? objectName[(objectName.LastIndexOf('.') + 1)..] : objectName;
        string safe = new string(core.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '-').ToArray()).Trim('-');
        return safe.Length > 0 ? safe : LocalizedStrings.Xb();
    }

    private static string PascalCase(string value)
    {
        // Only the first character is upper-cased and the rest of the sanitized text is kept.
        // Example: if Sanitize returns "orderItems", the result is "OrderItems".
        var sanitized = IdentifierNames.Sanitize(value);
        return sanitized.Length == 0 ? LocalizedStrings.ans() : char.ToUpperInvariant(sanitized[0]) + sanitized[1..];
    }

    /// <summary>
    /// Wraps the value in BT() after four Replace calls applied in sequence. Each later Replace
    /// sees the output of the earlier ones, so reordering them changes the result.
    /// </summary>
    private static string EscapeSql(string value) =>
        LocalizedStrings.BT() + value.Replace(LocalizedStrings.cK(), LocalizedStrings.vr())
                   .Replace(LocalizedStrings.BT(), LocalizedStrings.vS())
                   .Replace(LocalizedStrings.tC(), LocalizedStrings.aJE())
                   .Replace(LocalizedStrings.Be(), LocalizedStrings.aJd())
              + LocalizedStrings.BT();

    public async Task WriteRowAsync(IDictionary<string, object?> row, CancellationToken cancellationToken)
    {
        // Completes without reading the row, so rows never reach the stream.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        // Needed before the caller reads the stream, because after WriteColumnsAsync the text can
        // still sit in the StreamWriter buffer.
        await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Flushes any remaining text and closes the underlying stream as well.
        await _writer.DisposeAsync().ConfigureAwait(false);
    }

    private string QuoteIdentifier(ColumnSchema column) =>
        _dialect.QuoteIdentifier(column.ColumnName);

    /// <summary>
    /// The column argument does not affect the name; only the position does. Example: the third
    /// column becomes the prefix plus anT() plus 2.
    /// </summary>
    private string Placeholder(ColumnSchema column, int rowIdx) => Placeholder($"{LocalizedStrings.anT()}{rowIdx}");

    /// <summary>
    /// Uses the same numbering as Placeholder(ColumnSchema, int), so update placeholders start
    /// again at 0 within updateColumns.
    /// </summary>
    private string Pair(ColumnSchema column, int rowIdx) =>
        _dialect.QuoteIdentifier(column.ColumnName) + LocalizedStrings.CU() + Placeholder($"{LocalizedStrings.anT()}{rowIdx}");
}
