// The Domain string table (fy.gk): its data was lost; the values are restored from their call sites.
namespace fy;

internal static class gk
{
    public static string CL() => "A database type is required.";
    public static string Cl() => "MSSQL";
    public static string CM() => "APACHE CASSANDRA";
    public static string Cm() => "COUCHBASE SERVER";
    public static string CN() => "TIMESCALE";
    public static string Cn() => "SQL SERVER";
    public static string CO() => "MY SQL";
    public static string Co() => "CACHÉ";
    public static string CP() => "INTERSYSTEMS CACHE";
    public static string Cp() => "MONGO";
    public static string CQ() => "VALKEY";
    public static string Cq() => "SQL_SERVER";
    public static string CR() => "POSTGRES";
    public static string Cr() => "PG";
    public static string CS() => "MARIA";
    public static string Cs() => "FB";
    public static string CT() => "CQL";
    public static string Ct() => "PGSQL";
    public static string CU() => "INTERSYSTEMS IRIS";
    public static string Cu() => "ORACLE";
    public static string CV() => "SQLITE3";
    public static string Cv() => "ORA";
    public static string CW() => "ORACLE DATABASE";
    public static string Cw() => "MARIA DB";
    public static string CX() => "SQLITE 3";
    public static string Cx() => "MONGO DB";
    public static string CY() => "ELASTIC";
    public static string Cy() => "FIREBIRDSQL";
    public static string CZ() => "ES";
    public static string Cz() => "TSDB";
    public static string cA() => "Unknown database type '";
    public static string ca() => "'.";
    public static string cI() => "(query)";
}
