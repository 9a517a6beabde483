/*
 * Generates provider-specific source text for a table: a header, a row-mapping method, create,
 * paged read, read-by-key, update and delete methods, plus a separate repository statement
 * listing. The constructor picks the key column and splits the columns into insertable and
 * updatable sets once. AppendCrudScript builds every statement string first, then hands each one
 * to an Append* helper that wraps it for the target DatabaseType. Those helpers, and ParameterName
 * and ParameterExpression, switch on the same _type, so the placeholders in a statement and the
 * argument lists appended beside it stay in step. All literal fragments come from
 * LocalizedStrings.
 */
using System.Text;
using System.Text.RegularExpressions;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using Resources;

namespace ApiCompatibility;

/// <summary>
/// Holds no mutable state after construction, so both Append methods can be called on one instance
/// in any order and more than once.
/// </summary>
internal sealed class CrudScriptBuilder2
{
    /// <summary>
    /// Supplies identifier quoting and the target type. The table and column names are quoted
    /// through it, never by hand.
    /// </summary>
    private readonly ISqlDialect _dialect;
    /// <summary>
    /// Cached from _dialect.TargetType. Every switch in the class branches on it, and values
    /// without a dedicated arm fall through to the default branches.
    /// </summary>
    private readonly DatabaseType _type;
    private readonly string _typeName;
    /// <summary>
    /// Stored already quoted, so the statements insert it as is.
    /// </summary>
    private readonly string _table;
    /// <summary>
    /// Order matters: the select list and the mapping method both walk this list by position, so
    /// the value read at ordinal i belongs to column i.
    /// </summary>
    private readonly IReadOnlyList<ColumnSchema> _columns;
    /// <summary>
    /// The chosen key object. _update excludes it by reference, so it must be one of the instances
    /// in _columns.
    /// </summary>
    private readonly ColumnSchema _key;
    /// <summary>
    /// Every non-identity column, the key included when it is not an identity column.
    /// </summary>
    private readonly List<ColumnSchema> _insert;
    /// <summary>
    /// Non-identity columns other than the key. The key goes in the condition instead of the
    /// assignments.
    /// </summary>
    private readonly List<ColumnSchema> _update;

    /// <summary>
    /// Picks the key in three steps: a column whose name matches keyColumn ignoring case, for
    /// example keyColumn "id" matching "ID"; otherwise the first column flagged IsPrimaryKey;
    /// otherwise the first column. No step handles an empty column list.
    /// </summary>
    public CrudScriptBuilder2(ISqlDialect dialect, string table, string? keyColumn, string typeName, IReadOnlyList<ColumnSchema> columns)
    {
        _dialect = dialect;
        _type = dialect.TargetType;
        _typeName = typeName;
        _table = dialect.QuoteIdentifier(table);
        _columns = columns;
        // A null or whitespace keyColumn makes the first predicate false for every column, so the
        // primary-key flag decides.
        _key = columns.FirstOrDefault(c =>
                   !string.IsNullOrWhiteSpace(keyColumn) && c.ColumnName.Equals(keyColumn, StringComparison.OrdinalIgnoreCase))
               ?? columns.FirstOrDefault(c => c.IsPrimaryKey)
               ?? columns[0];
        _insert = columns.Where(c => !c.IsIdentity).ToList();
        // Uses ReferenceEquals rather than a name comparison, so only the exact chosen key
        // instance is left out.
        _update = columns.Where(c => !c.IsIdentity && !ReferenceEquals(c, _key)).ToList();
    }

    private string Quote(ColumnSchema c) => _dialect.QuoteIdentifier(c.ColumnName);

    private static string PropertyName(ColumnSchema c) => IdentifierFormatter.ToSafeIdentifier(c.ColumnName);

    /// <summary>
    /// Maps the column to a type name with any nullable wrapper removed. The string comparisons
    /// below are made against this unwrapped name.
    /// </summary>
    private static string TypeName(ColumnSchema c) => ColumnTypeMapper2.RemoveNullableWrapper(ColumnTypeMapper2.MapColumnType(c));

    /// <summary>
    /// Builds every statement string before writing anything, then writes the header, the mapping
    /// method and the five method blocks in a fixed order. Create and update are skipped when their
    /// column sets are empty.
    /// </summary>
    public void AppendCrudScript(StringBuilder sb)
    {
        AppendProviderHeader(sb);
        // Each column passes through SelectExpression in _columns order. That order is what
        // AppendMapMethod's ordinal reads rely on.
        var select = LocalizedStrings.EY() + string.Join(LocalizedStrings.j(), _columns.Select(SelectExpression)) + LocalizedStrings.Ey() + _table;
        var key = Quote(_key);
        // SqlServer and Oracle use one shape and every other type uses another. Both use
        // placeholders 1 then 2.
        var pageSql = _type is DatabaseType.SqlServer or DatabaseType.OracleDatabase
            ? $"{select}{LocalizedStrings.uq()}{key}{LocalizedStrings.uR()}{ParameterName(1)}{LocalizedStrings.ur()}{ParameterName(2)}{LocalizedStrings.uS()}"
            : $"{select}{LocalizedStrings.uq()}{key}{LocalizedStrings.uu()}{ParameterName(1)}{LocalizedStrings.uR()}{ParameterName(2)}";
        // The two argument names swap places between the branches, so the first argument always
        // binds to placeholder 1 in whichever shape was chosen.
        var pageArgs = _type is DatabaseType.SqlServer or DatabaseType.OracleDatabase
            ? new[] { LocalizedStrings.xN(), LocalizedStrings.xm() }
            : new[] { LocalizedStrings.xm(), LocalizedStrings.xN() };
        var getByIdSql = $"{select}{LocalizedStrings.Vw()}{key}{LocalizedStrings.CU()}{ParameterExpression(_key, 1)}";
        // Null when every column is an identity column, which suppresses the create block below.
        // InsertValue numbers the placeholders 1 to n.
        var createSql = _insert.Count == 0 ? null : $"{LocalizedStrings.VG()}{_table}{LocalizedStrings.DK()}{string.Join(LocalizedStrings.j(), _insert.Select(Quote))}{LocalizedStrings.Vg()}{string.Join(LocalizedStrings.j(), _insert.Select(InsertValue))}{LocalizedStrings.bg()}";
        // The assignments use placeholders 1 to n and the key gets n + 1. With three updatable
        // columns, the key is placeholder 4. This matches the argument list at the update call,
        // where the key is appended last.
        var updateSql = _update.Count == 0 ? null : $"{LocalizedStrings.VZ()}{_table}{LocalizedStrings.Vz()}{string.Join(LocalizedStrings.j(), _update.Select(UpdateAssignment))}{LocalizedStrings.Vw()}{key}{LocalizedStrings.CU()}{ParameterExpression(_key, _update.Count + 1)}";
        var deleteSql = $"{LocalizedStrings.ve()}{_table}{LocalizedStrings.Vw()}{key}{LocalizedStrings.CU()}{ParameterExpression(_key, 1)}";
        // Some key types are renamed by KeyTypeName before being used in the method signature.
        var idParameter = LocalizedStrings.xn() + KeyTypeName();
        sb.AppendLine($"{LocalizedStrings.xO()}{_typeName}{LocalizedStrings.xo()}");
        AppendMapMethod(sb);
        // Only SqlServer gets a distinct prefix. Every other type uses the same fallback string.
        var prefix = _type == DatabaseType.SqlServer ? LocalizedStrings.xP() : LocalizedStrings.h();
        var connectionType = ConnectionTypeName();
        var commandType = CommandTypeName();
        if (createSql is not null)
        {
            sb.AppendLine();
            sb.AppendLine(LocalizedStrings.xp());
            sb.AppendLine($"{LocalizedStrings.xQ()}{prefix}{LocalizedStrings.xq()}{connectionType}{LocalizedStrings.xR()}{commandType}{LocalizedStrings.xr()}");
            // The arguments follow _insert order, matching the 1-to-n placeholders in createSql.
            AppendExecute(sb, createSql, _insert.Select(c => LocalizedStrings.xY() + PropertyName(c)));
            sb.AppendLine(LocalizedStrings.xS());
        }
        sb.AppendLine();
        // The paged and read-by-key blocks are always written, whatever the column sets hold.
        sb.AppendLine($"{LocalizedStrings.xs()}{_key.ColumnName}{LocalizedStrings.EV()}");
        sb.AppendLine($"{LocalizedStrings.xQ()}{prefix}{LocalizedStrings.xT()}{connectionType}{LocalizedStrings.xt()}{commandType}{LocalizedStrings.xU()}");
        // Each argument name gets a GT() prefix. The Sqlite branch of AppendPagedQuery strips that
        // prefix again.
        AppendPagedQuery(sb, pageSql, pageArgs.Select(a => LocalizedStrings.GT() + a));
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine();
        sb.AppendLine($"{LocalizedStrings.xu()}{_key.ColumnName}{LocalizedStrings.xV()}");
        sb.AppendLine($"{LocalizedStrings.xQ()}{prefix}{LocalizedStrings.xv()}{connectionType}{LocalizedStrings.j()}{idParameter}{LocalizedStrings.xR()}{commandType}{LocalizedStrings.xW()}");
        AppendSingleQuery(sb, getByIdSql);
        sb.AppendLine(LocalizedStrings.xS());
        if (updateSql is not null)
        {
            sb.AppendLine();
            sb.AppendLine($"{LocalizedStrings.xw()}{_key.ColumnName}{LocalizedStrings.xX()}");
            sb.AppendLine($"{LocalizedStrings.xQ()}{prefix}{LocalizedStrings.xx()}{connectionType}{LocalizedStrings.xR()}{commandType}{LocalizedStrings.xr()}");
            // The key is appended after the updatable columns so it lands on placeholder n + 1, as
            // in updateSql.
            AppendExecute(sb, updateSql, _update.Select(c => LocalizedStrings.xY() + PropertyName(c)).Append(LocalizedStrings.xY() + PropertyName(_key)));
            sb.AppendLine(LocalizedStrings.xS());
        }
        sb.AppendLine();
        sb.AppendLine($"{LocalizedStrings.xy()}{_key.ColumnName}{LocalizedStrings.xZ()}");
        sb.AppendLine($"{LocalizedStrings.xQ()}{prefix}{LocalizedStrings.xz()}{connectionType}{LocalizedStrings.j()}{idParameter}{LocalizedStrings.xR()}{commandType}{LocalizedStrings.xr()}");
        // Delete passes only the shared single key argument.
        AppendExecute(sb, deleteSql, KeyArg);
        sb.AppendLine(LocalizedStrings.xS());
        sb.AppendLine(LocalizedStrings.gU());
        // Adds provider-specific trailing text after the closing line. Types with no branch in
        // AppendExtensionSummary get nothing.
        AppendExtensionSummary(sb);
    }

    /// <summary>
    /// Writes the display-name line, then the using lines and member lines chosen for the type.
    /// _typeName is spliced into one member line. SqlServer and PostgreSql each get one extra
    /// closing line.
    /// </summary>
    private void AppendProviderHeader(StringBuilder sb)
    {
        var displayName = DatabaseTypeInfo.DisplayName(_type);

        sb.AppendLine($"{LocalizedStrings.YA()}{displayName}{LocalizedStrings.Ya()}");
        // MySql and MariaDb share an arm. Oracle and any other unlisted type take the default
        // one-line set.
        var usingLines = _type switch
        {
            DatabaseType.Sqlite => new[] { LocalizedStrings.YB() },
            DatabaseType.PostgreSql => new[] { LocalizedStrings.Yb() },
            DatabaseType.MySql or DatabaseType.MariaDb => new[] { LocalizedStrings.YC() },
            DatabaseType.SqlServer => new[] { LocalizedStrings.Yc(), LocalizedStrings.YD(), LocalizedStrings.Yd() },
            _ => new[] { LocalizedStrings.YE() },
        };
        foreach (var line in usingLines)
            sb.AppendLine($"{LocalizedStrings.vJ()}{line}");
        sb.AppendLine(LocalizedStrings.Ye());
        var memberLines = _type switch
        {
            DatabaseType.Sqlite => new[] { LocalizedStrings.YF(), LocalizedStrings.Yf() + _typeName + LocalizedStrings.YG() },
            DatabaseType.PostgreSql => new[] { LocalizedStrings.Yg(), LocalizedStrings.YH(), LocalizedStrings.Yf() + _typeName + LocalizedStrings.Yh() },
            DatabaseType.MySql or DatabaseType.MariaDb => new[] { LocalizedStrings.YI(), LocalizedStrings.Yi(), LocalizedStrings.Yf() + _typeName + LocalizedStrings.YJ() },
            DatabaseType.SqlServer => new[] { LocalizedStrings.Yj(), LocalizedStrings.YK(), LocalizedStrings.Yk(), LocalizedStrings.YL(), LocalizedStrings.Yf() + _typeName + LocalizedStrings.Yl() },
            _ => new[] { LocalizedStrings.YM(), LocalizedStrings.Yf() + _typeName + LocalizedStrings.YG(), LocalizedStrings.Ym() },
        };
        foreach (var line in memberLines)
            sb.AppendLine($"{LocalizedStrings.vJ()}{line}");
        if (_type == DatabaseType.SqlServer)
        {
            sb.AppendLine(LocalizedStrings.YN());
        }
        else if (_type == DatabaseType.PostgreSql)
        {
            sb.AppendLine(LocalizedStrings.Yn());
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Appends the 1-based index for PostgreSql, SqlServer, Oracle and Sqlite. Other types get gI()
    /// with no index, so index 1 and index 2 give the same text and only argument order binds the
    /// values.
    /// </summary>
    private string ParameterName(int index)
    {
        return _type switch
        {
            DatabaseType.PostgreSql => $"{LocalizedStrings.vn()}{index}",
            DatabaseType.SqlServer => $"{LocalizedStrings.YO()}{index}",
            DatabaseType.OracleDatabase => $"{LocalizedStrings.cN()}{index}",
            DatabaseType.Sqlite => $"{LocalizedStrings.gI()}{index}",
            _ => LocalizedStrings.gI(),
        };
    }

    /// <summary>
    /// Returns the quoted name unchanged unless the pair of mapped type and normalized data type
    /// matches an arm. Arms are tried top to bottom, so SqlServer's six listed data types are
    /// caught before its general non-numeric arm.
    /// </summary>
    private string SelectExpression(ColumnSchema c)
    {
        var name = Quote(c);
        var type = TypeName(c);
        var dataType = ColumnTypeMapper2.NormalizeDataType(c.DataType);
        return _type switch
        {
            DatabaseType.PostgreSql when type == LocalizedStrings.nq() => name + LocalizedStrings.Yo() + name,
            DatabaseType.PostgreSql when type == LocalizedStrings.YP() => name + LocalizedStrings.Yp() + name,
            DatabaseType.MySql or DatabaseType.MariaDb when type == LocalizedStrings.nq() && !ColumnTypeMapper2.IsNumericDataType(dataType) => LocalizedStrings.vO() + name + LocalizedStrings.YQ() + name,
            DatabaseType.MySql or DatabaseType.MariaDb when type == LocalizedStrings.Jr() => LocalizedStrings.bG() + name + LocalizedStrings.Yq() + name,
            DatabaseType.SqlServer when type == LocalizedStrings.nq()
                && (dataType == LocalizedStrings.UB() || dataType == LocalizedStrings.Ub() || dataType == LocalizedStrings.tV()
                    || dataType == LocalizedStrings.UG() || dataType == LocalizedStrings.Up() || dataType == LocalizedStrings.UR()) => LocalizedStrings.YR() + name + LocalizedStrings.Yr() + name,
            DatabaseType.SqlServer when type == LocalizedStrings.nq() && !ColumnTypeMapper2.IsNumericDataType(dataType) => LocalizedStrings.vO() + name + LocalizedStrings.YS() + name,
            DatabaseType.SqlServer when type == LocalizedStrings.YP() => LocalizedStrings.vO() + name + LocalizedStrings.Ys() + name,
            _ => name,
        };
    }

    /// <summary>
    /// Only PostgreSql changes the placeholder. Every other type returns ParameterName unchanged.
    /// </summary>
    private string ParameterExpression(ColumnSchema c, int index)
    {
        var name = ParameterName(index);
        if (_type != DatabaseType.PostgreSql)
            return name;

        var type = TypeName(c);
        if (type == LocalizedStrings.YP())
            return name + LocalizedStrings.YT();

        // Numeric data types and any mapped type other than nq() also keep the bare placeholder.
        if (type != LocalizedStrings.nq() || ColumnTypeMapper2.IsNumericDataType(ColumnTypeMapper2.NormalizeDataType(c.DataType)))
            return name;

        // A null DataType is replaced by h() before trimming, so the regex never sees null.
        var raw = (c.DataType ?? LocalizedStrings.h()).Trim();
        // If the raw type fails the pattern or equals YU() ignoring case, a fixed suffix is used.
        // Otherwise the raw declared type text is embedded in the expression.
        if (!Regex.IsMatch(raw, LocalizedStrings.Yt()) || raw.Equals(LocalizedStrings.YU(), StringComparison.OrdinalIgnoreCase))
            return name + LocalizedStrings.Yu();

        return $"{LocalizedStrings.vO()}{name}{LocalizedStrings.Yo()}{raw}{LocalizedStrings.bg()}";
    }

    /// <summary>
    /// Renames two mapped key types for the id parameter signature and passes all others through
    /// unchanged.
    /// </summary>
    private string KeyTypeName()
    {
        var type = TypeName(_key);
        if (type == LocalizedStrings.nq())
            return LocalizedStrings.Yv();
        if (type == LocalizedStrings.YV())
            return LocalizedStrings.YW();
        return type;
    }

    private string ConnectionTypeName() => _type switch
    {
        DatabaseType.Sqlite => LocalizedStrings.Yw(),
        DatabaseType.PostgreSql => LocalizedStrings.YX(),
        DatabaseType.MySql or DatabaseType.MariaDb => LocalizedStrings.Yx(),
        DatabaseType.SqlServer => LocalizedStrings.YY(),
        _ => LocalizedStrings.Yy(),
    };

    private string CommandTypeName() => _type switch
    {
        DatabaseType.Sqlite => LocalizedStrings.YZ(),
        DatabaseType.PostgreSql => LocalizedStrings.Yz(),
        DatabaseType.MySql or DatabaseType.MariaDb => LocalizedStrings.yA(),
        DatabaseType.SqlServer => LocalizedStrings.ya(),
        _ => LocalizedStrings.yB(),
    };

    /// <summary>
    /// Chooses a reader type name and a per-column read function. Only SqlServer's function
    /// inspects the column; the others use the ordinal alone.
    /// </summary>
    private void AppendMapMethod(StringBuilder sb)
    {
        var (readerType, readValue) = _type switch
        {
            DatabaseType.Sqlite => (LocalizedStrings.yb(), new Func<ColumnSchema, int, string>((_, i) => $"{LocalizedStrings.aOB()}{i}{LocalizedStrings.yI()}")),
            DatabaseType.PostgreSql => (LocalizedStrings.yC(), new Func<ColumnSchema, int, string>((_, i) => $"{LocalizedStrings.aOb()}{i}{LocalizedStrings.yI()}")),
            DatabaseType.MySql or DatabaseType.MariaDb => (LocalizedStrings.yc(), new Func<ColumnSchema, int, string>((_, i) => $"{LocalizedStrings.aOC()}{i}{LocalizedStrings.yI()}")),
            DatabaseType.SqlServer => (LocalizedStrings.yD(), new Func<ColumnSchema, int, string>(ReadExpression)),
            _ => (LocalizedStrings.yd(), new Func<ColumnSchema, int, string>((_, i) => $"{LocalizedStrings.aOB()}{i}{LocalizedStrings.yI()}")),
        };

        sb.AppendLine($"{LocalizedStrings.tI()}{readerType}{LocalizedStrings.xo()}");
        sb.AppendLine(LocalizedStrings.yE());

        // Column i is read from ordinal i. This is correct only because the select list at the top
        // of AppendCrudScript emits columns in this same order.
        for (var i = 0; i < _columns.Count; i++)
        {
            sb.AppendLine($"{LocalizedStrings.xI()}{PropertyName(_columns[i])}{LocalizedStrings.gl()}{readValue(_columns[i], i)}{LocalizedStrings.CV()}");
        }

        sb.AppendLine(LocalizedStrings.ye());
        sb.AppendLine(LocalizedStrings.xS());
    }

    /// <summary>
    /// Builds one of three read expressions depending on the unwrapped type. The general case
    /// embeds the type name and the ordinal.
    /// </summary>
    private static string ReadExpression(ColumnSchema c, int index)
    {
        var mappedType = ColumnTypeMapper2.MapColumnType(c);
        string expression;
        var type = TypeName(c);
        if (type == LocalizedStrings.nq())
        {
            expression = $"{LocalizedStrings.yF()}{index}{LocalizedStrings.yf()}";
        }
        else if (type == LocalizedStrings.YV())
        {
            expression = $"{LocalizedStrings.yG()}{index}{LocalizedStrings.yg()}";
        }
        else
        {
            expression = $"{LocalizedStrings.yH()}{type}{LocalizedStrings.yh()}{index}{LocalizedStrings.yI()}";
        }

        // Looks at the mapped type before unwrapping. When it does not start with yi(), extra text
        // carrying the column name in a delimited literal is appended.
        if (!mappedType.StartsWith(LocalizedStrings.yi(), StringComparison.Ordinal))
        {
            return expression + LocalizedStrings.yJ() + CreateDelimiter(c.ColumnName) + LocalizedStrings.yj();
        }

        return expression;
    }

    /// <summary>
    /// Writes one execute call per type. MySql and MariaDb build an argument array from args rather
    /// than using the joined text, so args is enumerated twice there.
    /// </summary>
    private void AppendExecute(StringBuilder sb, string sql, IEnumerable<string> args)
    {
        var joined = string.Join(LocalizedStrings.j(), args);
        switch (_type)
        {
            case DatabaseType.Sqlite:
                // Sqlite rewrites the joined arguments: xY() prefixes become yL() and the key name
                // yl() becomes FP(). ArgumentArray makes the same key substitution.
                sb.AppendLine($"{LocalizedStrings.yK()}{CreateDelimiter(sql)}{LocalizedStrings.yk()}{joined.Replace(LocalizedStrings.xY(), LocalizedStrings.yL()).Replace(LocalizedStrings.yl(), LocalizedStrings.FP())}{LocalizedStrings.yM()}");
                break;
            case DatabaseType.PostgreSql:
                sb.AppendLine($"{LocalizedStrings.ym()}{CreateDelimiter(sql)}{LocalizedStrings.yN()}{joined}{LocalizedStrings.yn()}");
                break;
            case DatabaseType.MySql:
            case DatabaseType.MariaDb:
                sb.AppendLine($"{LocalizedStrings.yO()}{CreateDelimiter(sql)}{LocalizedStrings.j()}{ArgumentArray(args)}{LocalizedStrings.yo()}");
                sb.AppendLine(LocalizedStrings.yP());
                break;
            case DatabaseType.SqlServer:
                sb.AppendLine($"{LocalizedStrings.yp()}{CreateDelimiter(sql)}{LocalizedStrings.yN()}{joined}{LocalizedStrings.yQ()}");
                break;
            default:
                sb.AppendLine($"{LocalizedStrings.yK()}{CreateDelimiter(sql)}{LocalizedStrings.yN()}{joined}{LocalizedStrings.yq()}");
                break;
        }
    }

    /// <summary>
    /// Like AppendExecute but for the paged read. Sqlite emits the statement and its arguments on
    /// separate lines.
    /// </summary>
    private void AppendPagedQuery(StringBuilder sb, string sql, IEnumerable<string> args)
    {
        var joined = string.Join(LocalizedStrings.j(), args);
        switch (_type)
        {
            case DatabaseType.Sqlite:
                sb.AppendLine($"{LocalizedStrings.yR()}{CreateDelimiter(sql)}{LocalizedStrings.yo()}");
                // Removes the GT() prefix that AppendCrudScript added to each paging argument.
                sb.AppendLine($"{LocalizedStrings.yr()}{joined.Replace(LocalizedStrings.GT(), LocalizedStrings.h())}{LocalizedStrings.yS()}");
                sb.AppendLine(LocalizedStrings.ys());
                break;
            case DatabaseType.PostgreSql:
                sb.AppendLine($"{LocalizedStrings.yT()}{CreateDelimiter(sql)}{LocalizedStrings.yN()}{joined}{LocalizedStrings.yt()}");
                break;
            case DatabaseType.MySql or DatabaseType.MariaDb:
                sb.AppendLine($"{LocalizedStrings.yU()}{CreateDelimiter(sql)}{LocalizedStrings.j()}{ArgumentArray(args)}{LocalizedStrings.yo()}");
                sb.AppendLine(LocalizedStrings.yu());
                break;
            case DatabaseType.SqlServer:
                sb.AppendLine($"{LocalizedStrings.yV()}{CreateDelimiter(sql)}{LocalizedStrings.yN()}{joined}{LocalizedStrings.yv()}");
                sb.AppendLine(LocalizedStrings.yW());
                break;
            default:
                sb.AppendLine($"{LocalizedStrings.yw()}{CreateDelimiter(sql)}{LocalizedStrings.yN()}{joined}{LocalizedStrings.yX()}");
                break;
        }
    }

    /// <summary>
    /// Only the MySql and MariaDb branch passes the key argument explicitly. The other branches
    /// take no argument list here.
    /// </summary>
    private void AppendSingleQuery(StringBuilder sb, string sql)
    {
        switch (_type)
        {
            case DatabaseType.Sqlite:
                sb.AppendLine(LocalizedStrings.yx());
                sb.AppendLine($"{LocalizedStrings.yY()}{CreateDelimiter(sql)}{LocalizedStrings.yy()}");
                break;
            case DatabaseType.PostgreSql:
                sb.AppendLine($"{LocalizedStrings.yZ()}{CreateDelimiter(sql)}{LocalizedStrings.yz()}");
                break;
            case DatabaseType.MySql:
            case DatabaseType.MariaDb:
                sb.AppendLine($"{LocalizedStrings.ZA()}{CreateDelimiter(sql)}{LocalizedStrings.j()}{ArgumentArray(KeyArg)}{LocalizedStrings.yo()}");
                sb.AppendLine(LocalizedStrings.Za());
                break;
            case DatabaseType.SqlServer:
                sb.AppendLine($"{LocalizedStrings.ZB()}{CreateDelimiter(sql)}{LocalizedStrings.Zb()}");
                sb.AppendLine(LocalizedStrings.ZC());
                break;
            default:
                sb.AppendLine($"{LocalizedStrings.yw()}{CreateDelimiter(sql)}{LocalizedStrings.Zc()}");
                break;
        }
    }

    /// <summary>
    /// Wraps each argument between aOc() and bg() and joins them. The key name yl() is swapped for
    /// FP() first.
    /// </summary>
    private static string ArgumentArray(IEnumerable<string> args)
    {
        return LocalizedStrings.ZD()
               + string.Join(LocalizedStrings.j(), args.Select(a => LocalizedStrings.aOc() + (a == LocalizedStrings.yl() ? LocalizedStrings.FP() : a) + LocalizedStrings.bg()))
               + LocalizedStrings.yn();
    }

    /// <summary>
    /// PostgreSql, the MySql/MariaDb pair and SqlServer each get their own trailing block. Sqlite,
    /// Oracle and other types add nothing.
    /// </summary>
    private void AppendExtensionSummary(StringBuilder sb)
    {
        if (_type == DatabaseType.PostgreSql)
        {
            sb.AppendLine();
            sb.AppendLine(LocalizedStrings.Zd());
            return;
        }

        if (_type is DatabaseType.MySql or DatabaseType.MariaDb)
        {
            sb.AppendLine();
            sb.AppendLine(LocalizedStrings.ZE());
            sb.AppendLine();
            sb.AppendLine(LocalizedStrings.Ze());
            sb.AppendLine(LocalizedStrings.ZF());
            sb.AppendLine(LocalizedStrings.Zf());
            sb.AppendLine(LocalizedStrings.ZG());
            sb.AppendLine(LocalizedStrings.xS());
            sb.AppendLine(LocalizedStrings.gU());
            return;
        }

        if (_type == DatabaseType.SqlServer)
        {
            sb.AppendLine();
            sb.AppendLine(LocalizedStrings.Zg());
            sb.AppendLine();
            sb.AppendLine(LocalizedStrings.ZH());
            sb.AppendLine(LocalizedStrings.Zh());
            sb.AppendLine(LocalizedStrings.gU());
        }
    }

    /// <summary>
    /// Writes a separate listing instead of the generated methods. It uses the fixed gI()
    /// placeholder and vL() suffixes rather than ParameterName, so it has no per-type numbering.
    /// </summary>
    public void AppendRepositoryScript(StringBuilder sb)
    {
        var dbType = DatabaseTypeInfo.DisplayName(_type);
        var columns = string.Join(LocalizedStrings.j(), _columns.Select(Quote));
        var keyColumn = Quote(_key);
        sb.AppendLine($"{LocalizedStrings.vg()}{dbType}{LocalizedStrings.ZI()}");
        sb.AppendLine($"{LocalizedStrings.vh()}{dbType}{LocalizedStrings.Zi()}");
        sb.AppendLine(LocalizedStrings.ZJ());
        sb.AppendLine($"{LocalizedStrings.vJ()}{SchemaScriptBuilder.GetColumnTypeName(_type)}");
        sb.AppendLine(LocalizedStrings.Zj());
        // The column script comes from SchemaScriptBuilder, given the type, the quoted table, the
        // quoted key and the joined quoted columns.
        sb.AppendLine($"{LocalizedStrings.vK()}{SchemaScriptBuilder.BuildColumnScript(_type, _table, keyColumn, columns)}");
        sb.AppendLine($"{LocalizedStrings.vk()}{columns}{LocalizedStrings.Ey()}{_table}{LocalizedStrings.Vw()}{keyColumn}{LocalizedStrings.vL()}");
        // The insert and update lines follow the same emptiness rules as createSql and updateSql.
        if (_insert.Count > 0)
        {
            sb.AppendLine($"{LocalizedStrings.vl()}{_table}{LocalizedStrings.DK()}{string.Join(LocalizedStrings.j(), _insert.Select(Quote))}{LocalizedStrings.Vg()}{string.Join(LocalizedStrings.j(), _insert.Select(_ => LocalizedStrings.gI()))}{LocalizedStrings.bg()}");
        }

        if (_update.Count > 0)
        {
            sb.AppendLine($"{LocalizedStrings.vM()}{_table}{LocalizedStrings.Vz()}{string.Join(LocalizedStrings.j(), _update.Select(RepositoryAssignment))}{LocalizedStrings.Vw()}{keyColumn}{LocalizedStrings.vL()}");
        }

        sb.AppendLine($"{LocalizedStrings.vm()}{_table}{LocalizedStrings.Vw()}{keyColumn}{LocalizedStrings.vL()}");
    }

    /// <summary>
    /// Starts with ZK() and appends another ZK() while the text contains BT() followed by the
    /// current delimiter. With one such occurrence, the delimiter becomes two ZK() units. The
    /// delimiter written after the text then cannot already appear inside it.
    /// </summary>
    internal static string CreateDelimiter(string text)
    {
        var delimiter = LocalizedStrings.ZK();
        while (text.Contains(LocalizedStrings.BT() + delimiter, StringComparison.Ordinal))
            delimiter += LocalizedStrings.ZK();

        return $"{LocalizedStrings.Zk()}{delimiter}{LocalizedStrings.BT()}{text}{LocalizedStrings.BT()}{delimiter}";
    }

    /// <summary>
    /// One shared key-argument array, used by the delete call and the MySql read-by-key branch.
    /// </summary>
    private static readonly string[] KeyArg = [LocalizedStrings.yl()];

    /// <summary>
    /// The Select index is zero-based, so the first insert column becomes placeholder 1.
    /// </summary>
    private string InsertValue(ColumnSchema c, int index) => ParameterExpression(c, index + 1);

    /// <summary>
    /// Uses the same index-plus-one rule, which updateSql's n + 1 key placeholder depends on.
    /// </summary>
    private string UpdateAssignment(ColumnSchema c, int index) => Quote(c) + LocalizedStrings.CU() + ParameterExpression(c, index + 1);

    private string RepositoryAssignment(ColumnSchema c) => Quote(c) + LocalizedStrings.vL();
}
