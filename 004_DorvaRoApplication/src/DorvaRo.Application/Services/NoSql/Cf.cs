namespace DorvaRo.Application.Services.NoSql;

/// <summary>Number formats of the NoSQL status messages.</summary>
internal static class Cf
{
    public const string N0 = "N0";
    public const string N1 = "N1";
}
