/*
 * Generates the text of a data-access script for one table. The script contains a header section,
 * optional import lines, a record type with one member per column, and, when a key column exists,
 * access code for that record. The constructor fixes the quoted table name, the key column and the
 * insert and update column lists, and every writer method reads them. GenerateScript drives the
 * output. The non-null label from GetTypeLabel selects WriteTypedMethods; a null label selects
 * WriteGenericSql. Parameter markers come from Param, so the numbering in each statement must
 * match the order of the argument list emitted beside it.
 */
using System.Text;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Resources;

namespace ApiCompatibility;

/// <summary>
/// Holds state derived once per table and builds the whole script in a single StringBuilder per
/// GenerateScript call.
/// </summary>
internal sealed class CrudScriptBuilder
{
    private readonly ISqlDialect _dialect;
    private readonly DatabaseType _type;
    private readonly string _table;
    private readonly string _typeName;
    private readonly IReadOnlyList<ColumnSchema> _columns;
    private readonly ExportManifest _context;
    /// <summary>
    /// Null only when the column list is empty, because key resolution falls back to the first
    /// column.
    /// </summary>
    private readonly ColumnSchema _key;
    /// <summary>
    /// Columns written by the insert statement: every column except identity columns and those
    /// IsMssqlTimestamp flags.
    /// </summary>
    private readonly List<ColumnSchema> _insert;
    /// <summary>
    /// The insert columns minus the key, matched by reference; if the key is an identity column it
    /// is already absent from _insert.
    /// </summary>
    private readonly List<ColumnSchema> _update;

    public CrudScriptBuilder(ISqlDialect dialect, string table, string keyColumn, IReadOnlyList<ColumnSchema> columns, ExportManifest context)
    {
        _dialect = dialect;
        _type = dialect.TargetType;
        // Quoted once here, so every statement below embeds the dialect-quoted name rather than
        // the raw one.
        _table = dialect.QuoteIdentifier(table);
        _typeName = IdentifierFormatter.ToPascalCase(table);
        _columns = columns;
        _context = context;
        // Key resolution has three steps: a case-insensitive match on keyColumn, then the first
        // IsPrimaryKey column, then columns[0]. Example: keyColumn "id" over columns Id, Name
        // picks Id. An unknown name falls through to the primary key rather than failing. A blank
        // keyColumn skips the name lookup entirely.
        var key = (!string.IsNullOrWhiteSpace(keyColumn) ? columns.FirstOrDefault(c => c.ColumnName.Equals(keyColumn, StringComparison.OrdinalIgnoreCase)) : null)
                  ?? columns.FirstOrDefault(c => c.IsPrimaryKey)
                  ?? (columns.Count > 0 ? columns[0] : null);
        _key = key;
        _insert = columns.Where(c => !c.IsIdentity && !IsMssqlTimestamp(c)).ToList();
        _update = _insert.Where(c => !ReferenceEquals(c, _key)).ToList();
    }

    /// <summary>
    /// A null result marks a dialect without typed methods. GenerateScript then emits generic SQL
    /// instead, and SqlServer-specific handling elsewhere depends on this mapping; PostgreSql and
    /// TimescaleDb share one label.
    /// </summary>
    internal static string? GetTypeLabel(DatabaseType type) => type switch
    {
        DatabaseType.SqlServer => LocalizedStrings.UY(),
        DatabaseType.MySql => LocalizedStrings.Uy(),
        DatabaseType.PostgreSql or DatabaseType.TimescaleDb => LocalizedStrings.UZ(),
        DatabaseType.Firebird => LocalizedStrings.Uz(),
        DatabaseType.OracleDatabase => LocalizedStrings.uA(),
        DatabaseType.Sqlite => LocalizedStrings.ua(),
        _ => null
    };

    /// <summary>
    /// Used only by WriteTypedMethods. The fallback arm covers any type not listed, including
    /// Sqlite.
    /// </summary>
    private static string GetOpenStatement(DatabaseType type) => type switch
    {
        DatabaseType.SqlServer => LocalizedStrings.uB(),
        DatabaseType.MySql => LocalizedStrings.ub(),
        DatabaseType.PostgreSql or DatabaseType.TimescaleDb => LocalizedStrings.uC(),
        DatabaseType.Firebird => LocalizedStrings.uc(),
        DatabaseType.OracleDatabase => LocalizedStrings.uD(),
        _ => LocalizedStrings.ud()
    };

    /// <summary>
    /// Paired with GetOpenStatement; both switches share the same arms, so a dialect added to one
    /// needs the same arm in the other.
    /// </summary>
    private static string GetCloseStatement(DatabaseType type) => type switch
    {
        DatabaseType.SqlServer => LocalizedStrings.uE(),
        DatabaseType.MySql => LocalizedStrings.ue(),
        DatabaseType.PostgreSql or DatabaseType.TimescaleDb => LocalizedStrings.uF(),
        DatabaseType.Firebird => LocalizedStrings.uf(),
        DatabaseType.OracleDatabase => LocalizedStrings.uG(),
        _ => LocalizedStrings.ug()
    };

    /// <summary>
    /// Builds the header, imports and record type, then returns early if there is no key. Otherwise
    /// it appends typed methods or generic SQL depending on whether GetTypeLabel yields a label.
    /// </summary>
    public string GenerateScript()
    {
        var tryOpen = GetTypeLabel(_type);

        var accessStatements = new StringBuilder();
        // The header text and the final flag both depend on whether the dialect has a label.
        ReportWriter.WriteSection(accessStatements, LocalizedStrings.uH(), _context, LocalizedStrings.uh() + _typeName, tryOpen == null ? LocalizedStrings.ui() : LocalizedStrings.uI(), tryOpen != null);
        accessStatements.AppendLine(LocalizedStrings.uJ());
        accessStatements.AppendLine(LocalizedStrings.uj());
        accessStatements.AppendLine(LocalizedStrings.uK());
        accessStatements.AppendLine();

        // Type names are computed once and indexed in step with _columns. They feed the import
        // checks and the aligned member declarations below.
        var typeNames = _columns.Select(GetClrTypeName).ToList();
        var sqlParts = new List<string>();
        // Typed output with a key needs three import entries. Otherwise one entry is added only if
        // some column type name starts with ama(). The else-if keeps uL() from being added twice.
        if (tryOpen != null && _key != null)
        {
            sqlParts.AddRange([LocalizedStrings.uk(), LocalizedStrings.uL(), LocalizedStrings.ul()]);
        }
        else if (typeNames.Any(n => n.StartsWith(LocalizedStrings.ama(), StringComparison.Ordinal)))
        {
            sqlParts.Add(LocalizedStrings.uL());
        }

        if (typeNames.Any(n => n == LocalizedStrings.uz()))
        {
            sqlParts.Add(LocalizedStrings.Db());
        }

        // The import block is written only when at least one entry was collected.
        if (sqlParts.Count > 0)
        {
            accessStatements.AppendLine(LocalizedStrings.uM());
            // Sorted ordinally, so the import order does not depend on the order the parts were
            // added above.
            foreach (var part in sqlParts.Order(StringComparer.Ordinal))
            {
                accessStatements.AppendLine(LocalizedStrings.um() + part + LocalizedStrings.BT());
            }

            accessStatements.AppendLine(LocalizedStrings.bg());
            accessStatements.AppendLine();
        }

        accessStatements.AppendLine(LocalizedStrings.uN() + _typeName + LocalizedStrings.un() + EscapeLiteral(_table) + LocalizedStrings.EV());

        accessStatements.AppendLine(LocalizedStrings.uO() + _typeName + LocalizedStrings.uo());
        // Max throws on an empty sequence, so the zero fallback lets an empty column list still
        // produce an empty record body.
        var maxMemberName = _columns.Count == 0 ? 0 : _columns.Max(c => MemberName(c).Length);
        var maxTypeName = typeNames.Count == 0 ? 0 : typeNames.Max(n => n.Length);
        for (var i = 0; i < _columns.Count; i++)
        {
            var column = _columns[i];
            // Removes from the column name the BT() and Fd() strings that QuoteName uses as
            // delimiters, replacing them with h() before the name is embedded twice in the member
            // line.
            var columnName = column.ColumnName.Replace(LocalizedStrings.BT(), LocalizedStrings.h()).Replace(LocalizedStrings.Fd(), LocalizedStrings.h());
            // Member names and type names are padded to the widest of each, so the declarations
            // line up in columns.
            accessStatements.AppendLine(LocalizedStrings.UV() + MemberName(column).PadRight(maxMemberName) + LocalizedStrings.Cm() + typeNames[i].PadRight(maxTypeName) + LocalizedStrings.uP() + columnName + LocalizedStrings.up() + columnName + LocalizedStrings.uQ());
        }

        accessStatements.AppendLine(LocalizedStrings.gU());
        // Reached only with no columns. The script then ends after the empty record and has no
        // access code.
        if (_key == null)
        {
            return accessStatements.ToString();
        }

        accessStatements.AppendLine();
        if (tryOpen == null)
        {
            WriteGenericSql(accessStatements);
        }
        else
        {
            WriteTypedMethods(accessStatements, tryOpen);
        }

        return accessStatements.ToString();
    }

    /// <summary>
    /// Writes the typed access members: a row-mapping helper, insert (if any insertable columns), a
    /// paged read, a read by key, update (if any non-key insertable columns) and delete.
    /// </summary>
    private void WriteTypedMethods(StringBuilder sb, string tryOpen)
    {
        var className = _typeName;
        var keyColumn = _key!;
        var keyName = Ref(keyColumn);
        // The shared select list. It goes through SelectColumn so SqlServer columns of the Uo()
        // type get their special expression in every read.
        var fromClause = LocalizedStrings.EY() + string.Join(LocalizedStrings.j(), _columns.Select(SelectColumn)) + LocalizedStrings.Ey() + _table;
        string sqlInit;
        string sqlArguments;
        // Builds the paged read. SqlServer and Oracle share one template; Sqlite and the remaining
        // dialects each use their own fragments. Param(1) and Param(2) are the two paging values,
        // and the matching argument text is chosen in the same arm.
        switch (_type)
        {
            case DatabaseType.SqlServer:
            case DatabaseType.OracleDatabase:
                sqlInit = fromClause + LocalizedStrings.uq() + keyName + LocalizedStrings.uR() + Param(1) + LocalizedStrings.ur() + Param(2) + LocalizedStrings.uS();
                sqlArguments = LocalizedStrings.us();
                break;
            case DatabaseType.Sqlite:
                sqlInit = fromClause + LocalizedStrings.uq() + keyName + LocalizedStrings.uT() + Param(1) + LocalizedStrings.ut() + Param(2);
                sqlArguments = LocalizedStrings.uU();
                break;
            default:
                sqlInit = fromClause + LocalizedStrings.uq() + keyName + LocalizedStrings.uu() + Param(1) + LocalizedStrings.uR() + Param(2);
                sqlArguments = LocalizedStrings.uV();
                break;
        }

        var nullableKeyType = GetClrTypeName(keyColumn);
        // Turns the nullable type name of the key into its non-nullable pair, using the same pairs
        // GetClrTypeName returns, so by-key and delete parameters use the plain type. Names with
        // no pair, such as vp(), pass through unchanged.
        var keyType = nullableKeyType switch
        {
            _ when nullableKeyType == LocalizedStrings.uv() => LocalizedStrings.Kl(),
            _ when nullableKeyType == LocalizedStrings.uW() => LocalizedStrings.kW(),
            _ when nullableKeyType == LocalizedStrings.uw() => LocalizedStrings.kv(),
            _ when nullableKeyType == LocalizedStrings.uX() => LocalizedStrings.uZ(),
            _ when nullableKeyType == LocalizedStrings.ux() => LocalizedStrings.uz(),
            _ when nullableKeyType == LocalizedStrings.uy() => LocalizedStrings.VA(),
            _ when nullableKeyType == LocalizedStrings.uY() => LocalizedStrings.Jr(),
            _ => nullableKeyType
        };

        sb.AppendLine(LocalizedStrings.Va() + tryOpen);
        sb.AppendLine(LocalizedStrings.VB() + tryOpen + LocalizedStrings.BT());
        sb.AppendLine(LocalizedStrings.Vb() + GetOpenStatement(_type) + LocalizedStrings.VC());
        sb.AppendLine(LocalizedStrings.Vc() + GetCloseStatement(_type));
        sb.AppendLine(LocalizedStrings.VD() + className + LocalizedStrings.Vd());
        sb.AppendLine(LocalizedStrings.VE());
        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.Ve() + className + LocalizedStrings.VF());
        sb.AppendLine(LocalizedStrings.Vf() + string.Join(LocalizedStrings.j(), _columns.Select(c => LocalizedStrings.amB() + MemberName(c))) + LocalizedStrings.bg());
        sb.AppendLine(LocalizedStrings.gU());

        if (_insert.Count > 0)
        {
            // IndexedParam uses the element index, so markers run Param(1) to Param(n) in _insert
            // order. The argument list on the execute call is built from _insert in the same
            // order, keeping them aligned.
            var insertSql = LocalizedStrings.VG() + _table + LocalizedStrings.DK() + string.Join(LocalizedStrings.j(), _insert.Select(Ref)) + LocalizedStrings.Vg() + string.Join(LocalizedStrings.j(), _insert.Select(IndexedParam)) + LocalizedStrings.bg();
            sb.AppendLine();
            sb.AppendLine(LocalizedStrings.VH() + className + LocalizedStrings.Vh());
            sb.AppendLine(LocalizedStrings.VI() + className + LocalizedStrings.Vi() + className + LocalizedStrings.VJ());
            WriteExecuteCall(sb, insertSql, _insert.Select(c => LocalizedStrings.vC() + MemberName(c)));
            sb.AppendLine(LocalizedStrings.gU());
        }

        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.Vj() + className + LocalizedStrings.VK() + EscapeLiteral(keyColumn.ColumnName) + LocalizedStrings.EV());
        sb.AppendLine(LocalizedStrings.Vk() + className + LocalizedStrings.VL() + className + LocalizedStrings.Vl());
        // The paged query text goes through QuoteName so that it can be embedded as a literal in
        // the generated code.
        sb.AppendLine(LocalizedStrings.VM() + QuoteName(sqlInit) + LocalizedStrings.j() + sqlArguments + LocalizedStrings.bg());
        sb.AppendLine(LocalizedStrings.Vm());
        sb.AppendLine(LocalizedStrings.VN());
        sb.AppendLine(LocalizedStrings.Vn());
        sb.AppendLine(LocalizedStrings.VO());
        sb.AppendLine(LocalizedStrings.Vo() + className);
        sb.AppendLine(LocalizedStrings.VP());
        sb.AppendLine(LocalizedStrings.Vp() + className);
        sb.AppendLine(LocalizedStrings.VQ());
        sb.AppendLine(LocalizedStrings.Vq());
        sb.AppendLine(LocalizedStrings.VR());
        sb.AppendLine(LocalizedStrings.Vr());
        sb.AppendLine(LocalizedStrings.Vn());
        sb.AppendLine(LocalizedStrings.VS());
        sb.AppendLine(LocalizedStrings.gU());

        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.Vs() + className + LocalizedStrings.VT() + EscapeLiteral(keyColumn.ColumnName) + LocalizedStrings.Vt());
        sb.AppendLine(LocalizedStrings.VU() + className + LocalizedStrings.Vu() + keyType + LocalizedStrings.VV() + className + LocalizedStrings.Vl());
        sb.AppendLine(LocalizedStrings.Vv() + className);
        // The read by key uses only Param(1) for the key value.
        sb.AppendLine(LocalizedStrings.VW() + QuoteName(fromClause + LocalizedStrings.Vw() + keyName + LocalizedStrings.CU() + Param(1)) + LocalizedStrings.VX());
        sb.AppendLine(LocalizedStrings.Vx());
        sb.AppendLine(LocalizedStrings.VY());
        sb.AppendLine(LocalizedStrings.Vn());
        sb.AppendLine(LocalizedStrings.Vm());
        sb.AppendLine(LocalizedStrings.VN());
        sb.AppendLine(LocalizedStrings.Vn());
        sb.AppendLine(LocalizedStrings.Vy());
        sb.AppendLine(LocalizedStrings.gU());

        if (_update.Count > 0)
        {
            // Set columns take Param(1) to Param(k), and the key takes Param(k+1). Example: update
            // columns Name and Email give markers 1 and 2 and key marker 3. The key member is
            // therefore appended last to the argument list on the following call.
            var updateSql = LocalizedStrings.VZ() + _table + LocalizedStrings.Vz() + string.Join(LocalizedStrings.j(), _update.Select(AssignParam)) + LocalizedStrings.Vw() + keyName + LocalizedStrings.CU() + Param(_update.Count + 1);
            sb.AppendLine();
            sb.AppendLine(LocalizedStrings.vA() + className + LocalizedStrings.va() + EscapeLiteral(keyColumn.ColumnName) + LocalizedStrings.vB());
            sb.AppendLine(LocalizedStrings.vb() + className + LocalizedStrings.Vi() + className + LocalizedStrings.VJ());
            WriteExecuteCall(sb, updateSql, _update.Select(c => LocalizedStrings.vC() + MemberName(c)).Append(LocalizedStrings.vC() + MemberName(keyColumn)));
            sb.AppendLine(LocalizedStrings.gU());
        }

        sb.AppendLine();
        sb.AppendLine(LocalizedStrings.vc() + className + LocalizedStrings.vD() + EscapeLiteral(keyColumn.ColumnName) + LocalizedStrings.vd());
        sb.AppendLine(LocalizedStrings.vE() + className + LocalizedStrings.Vu() + keyType + LocalizedStrings.VJ());
        // Delete binds the single key argument FP() to Param(1).
        WriteExecuteCall(sb, LocalizedStrings.ve() + _table + LocalizedStrings.Vw() + keyName + LocalizedStrings.CU() + Param(1), [LocalizedStrings.FP()]);
        sb.AppendLine(LocalizedStrings.gU());
    }

    /// <summary>
    /// Emits one execute statement: the SQL quoted by QuoteName, then the argument expressions in
    /// the given order, followed by four fixed lines. The caller is responsible for matching
    /// argument order to the parameter markers in sql.
    /// </summary>
    private static void WriteExecuteCall(StringBuilder sb, string sql, IEnumerable<string> output)
    {
        sb.AppendLine(LocalizedStrings.vF() + QuoteName(sql) + LocalizedStrings.j() + string.Join(LocalizedStrings.j(), output) + LocalizedStrings.bg());
        sb.AppendLine(LocalizedStrings.Vm());
        sb.AppendLine(LocalizedStrings.vf());
        sb.AppendLine(LocalizedStrings.Vn());
        sb.AppendLine(LocalizedStrings.vG());
    }

    /// <summary>
    /// Fallback for dialects without a type label. It writes a select, optional insert and update,
    /// and a delete as plain SQL with fixed placeholders instead of numbered parameters, plus the
    /// column script from SchemaScriptBuilder.
    /// </summary>
    private void WriteGenericSql(StringBuilder sb)
    {
        var label = DorvaRo.Domain.Entities.DatabaseTypeInfo.DisplayName(_type);
        var selectCols = string.Join(LocalizedStrings.j(), _columns.Select(Ref));
        // Safe to dereference: GenerateScript returns before calling this when _key is null.
        var keyName = Ref(_key!);
        sb.AppendLine(LocalizedStrings.vg() + label + LocalizedStrings.vH());
        sb.AppendLine(LocalizedStrings.vh() + label + LocalizedStrings.vI());
        sb.AppendLine(LocalizedStrings.vi());
        sb.AppendLine(LocalizedStrings.vJ() + SchemaScriptBuilder.GetColumnTypeName(_type));
        sb.AppendLine(LocalizedStrings.vj());
        sb.AppendLine(LocalizedStrings.vK() + SchemaScriptBuilder.BuildColumnScript(_type, _table, keyName, selectCols));
        sb.AppendLine(LocalizedStrings.vk() + selectCols + LocalizedStrings.Ey() + _table + LocalizedStrings.Vw() + keyName + LocalizedStrings.vL());
        if (_insert.Count > 0)
        {
            // One gI() placeholder per insert column, so the count matches the column list.
            sb.AppendLine(LocalizedStrings.vl() + _table + LocalizedStrings.DK() + string.Join(LocalizedStrings.j(), _insert.Select(Ref)) + LocalizedStrings.Vg() + string.Join(LocalizedStrings.j(), _insert.Select(_ => LocalizedStrings.gI())) + LocalizedStrings.bg());
        }

        if (_update.Count > 0)
        {
            sb.AppendLine(LocalizedStrings.vM() + _table + LocalizedStrings.Vz() + string.Join(LocalizedStrings.j(), _update.Select(AssignPlaceholder)) + LocalizedStrings.Vw() + keyName + LocalizedStrings.vL());
        }

        sb.AppendLine(LocalizedStrings.vm() + _table + LocalizedStrings.Vw() + keyName + LocalizedStrings.vL());
    }

    /// <summary>
    /// Every column reference goes through the dialect's quoting, so reserved or mixed-case names
    /// survive.
    /// </summary>
    private string Ref(ColumnSchema column) => _dialect.QuoteIdentifier(column.ColumnName);

    /// <summary>
    /// Only SqlServer, PostgreSql/TimescaleDb and Oracle produce numbered markers, for example vn()
    /// followed by 3 for Param(3) on PostgreSql. All other dialects return the same gI() regardless
    /// of index, so their binding is purely positional.
    /// </summary>
    private string Param(int index) => _type switch
    {
        DatabaseType.SqlServer => LocalizedStrings.vN() + index,
        DatabaseType.PostgreSql or DatabaseType.TimescaleDb => LocalizedStrings.vn() + index,
        DatabaseType.OracleDatabase => LocalizedStrings.cN() + index,
        _ => LocalizedStrings.gI()
    };

    /// <summary>
    /// Returns the plain quoted column except for SqlServer columns whose normalized type equals
    /// Uo(). Those are wrapped in an expression that names the column again after vo().
    /// </summary>
    private string SelectColumn(ColumnSchema column)
    {
        if (_type != DatabaseType.SqlServer || ColumnTypeMapper2.NormalizeDataType(column.DataType) != LocalizedStrings.Uo())
        {
            return this.Ref(column);
        }

        return LocalizedStrings.vO() + this.Ref(column) + LocalizedStrings.vo() + this.Ref(column);
    }

    /// <summary>
    /// True only on SqlServer, for the two normalized types Ug() and vP(). Such columns are left
    /// out of insert and update and map to vp().
    /// </summary>
    private bool IsMssqlTimestamp(ColumnSchema column)
    {
        if (_type != DatabaseType.SqlServer)
        {
            return false;
        }

        var dataType = ColumnTypeMapper2.NormalizeDataType(column.DataType);
        return dataType == LocalizedStrings.Ug() || dataType == LocalizedStrings.vP();
    }

    /// <summary>
    /// Maps a column's normalized data type to a pair of type names and picks the nullable one when
    /// IsNullable is set. The SqlServer check runs first, so Ug() maps to vp() there but to the
    /// uz() pair on other dialects. The vp() group has the same name for both cases, and unmatched
    /// types fall back to the Kl()/uv() pair.
    /// </summary>
    private string GetClrTypeName(ColumnSchema column)
    {
        var dataType = ColumnTypeMapper2.NormalizeDataType(column.DataType);
        if (IsMssqlTimestamp(column))
        {
            return LocalizedStrings.vp();
        }

        var (typeName, nullableTypeName) = dataType switch
        {
            _ when dataType == LocalizedStrings.tS() || dataType == LocalizedStrings.tu() || dataType == LocalizedStrings.tx()
                => (LocalizedStrings.uZ(), LocalizedStrings.uX()),
            _ when dataType == LocalizedStrings.ts() || dataType == LocalizedStrings.tY() || dataType == LocalizedStrings.UD() || dataType == LocalizedStrings.UF() || dataType == LocalizedStrings.Uh() || dataType == LocalizedStrings.UK()
                => (LocalizedStrings.kv(), LocalizedStrings.uw()),
            _ when dataType == LocalizedStrings.ty() || dataType == LocalizedStrings.tZ() || dataType == LocalizedStrings.Uf() || dataType == LocalizedStrings.UI() || dataType == LocalizedStrings.Uk()
                => (LocalizedStrings.kW(), LocalizedStrings.uW()),
            _ when dataType == LocalizedStrings.tT() || dataType == LocalizedStrings.tz() || dataType == LocalizedStrings.Ud()
                => (LocalizedStrings.Jr(), LocalizedStrings.uY()),
            _ when dataType == LocalizedStrings.UO() || dataType == LocalizedStrings.UQ() || dataType == LocalizedStrings.Ua() || dataType == LocalizedStrings.UJ() || dataType == LocalizedStrings.vQ() || dataType == LocalizedStrings.vq() || dataType == LocalizedStrings.Ul() || dataType == LocalizedStrings.UP()
                => (LocalizedStrings.VA(), LocalizedStrings.uy()),
            _ when dataType == LocalizedStrings.Un() || dataType == LocalizedStrings.tW() || dataType == LocalizedStrings.tX() || dataType == LocalizedStrings.tw() || dataType == LocalizedStrings.UA() || dataType == LocalizedStrings.Ue() || dataType == LocalizedStrings.UH() || dataType == LocalizedStrings.Uj() || dataType == LocalizedStrings.UM() || dataType == LocalizedStrings.Um()
                => (LocalizedStrings.vp(), LocalizedStrings.vp()),
            _ when dataType == LocalizedStrings.UR() || dataType == LocalizedStrings.Uq() || dataType == LocalizedStrings.Ur() || dataType == LocalizedStrings.US() || dataType == LocalizedStrings.vR() || dataType == LocalizedStrings.tV() || dataType == LocalizedStrings.UB() || dataType == LocalizedStrings.UG() || dataType == LocalizedStrings.Ug() || dataType == LocalizedStrings.Up()
                => (LocalizedStrings.uz(), LocalizedStrings.ux()),
            _ => (LocalizedStrings.Kl(), LocalizedStrings.uv())
        };

        return column.IsNullable ? nullableTypeName : typeName;
    }

    /// <summary>
    /// Member names come from the raw column name, so two columns that Pascal-case to the same text
    /// produce the same member name.
    /// </summary>
    private static string MemberName(ColumnSchema column) => IdentifierFormatter.ToPascalCase(column.ColumnName);

    /// <summary>
    /// Text without a backtick is wrapped in Fd(). Otherwise it is wrapped in BT(), after cK() is
    /// replaced with vr() and then BT() with vS(), in that order.
    /// </summary>
    internal static string QuoteName(string name) => !name.Contains('`', StringComparison.Ordinal) ? LocalizedStrings.Fd() + name + LocalizedStrings.Fd() : LocalizedStrings.BT() + name.Replace(LocalizedStrings.cK(), LocalizedStrings.vr()).Replace(LocalizedStrings.BT(), LocalizedStrings.vS()) + LocalizedStrings.BT();

    /// <summary>
    /// Both tC() and Be() become Cm() before the value is placed between the literal fragments
    /// around it.
    /// </summary>
    private static string EscapeLiteral(string value) => value.Replace(LocalizedStrings.tC(), LocalizedStrings.Cm()).Replace(LocalizedStrings.Be(), LocalizedStrings.Cm());

    /// <summary>
    /// Shifts the zero-based Select index to the one-based numbering Param expects.
    /// </summary>
    private string IndexedParam(ColumnSchema column, int index) => this.Param(index + 1);

    private string AssignParam(ColumnSchema column, int index) => this.Ref(column) + LocalizedStrings.CU() + this.Param(index + 1);

    /// <summary>
    /// Pairs each set column with the fixed vL() placeholder used by the generic update and key
    /// filters.
    /// </summary>
    private string AssignPlaceholder(ColumnSchema column) => this.Ref(column) + LocalizedStrings.vL();
}
