// Stand-in for Oracle's managed ADO.NET client (namespace Oracle.ManagedDataAccess.Client), which no
// package registry serves for .NET Framework 4.8. Written from DorvaRo's calls (OracleProvider.cs and
// the generic ADO.NET code in DatabaseProviderBase); no Oracle server runs here and this code speaks
// no Oracle protocol: OracleConnection.Open always fails with OracleException.

namespace Oracle.ManagedDataAccess.Client;

/// <summary>The Oracle bind types DorvaRo picks for array binds (OracleProvider.ArrayBindType); only those.</summary>
public enum OracleDbType
{
    Varchar2,
    Clob,
    Blob,
    Int16,
    Int32,
    Int64,
    Decimal,
    BinaryFloat,
    BinaryDouble,
    TimeStamp,
    TimeStampTZ,
    IntervalDS
}
