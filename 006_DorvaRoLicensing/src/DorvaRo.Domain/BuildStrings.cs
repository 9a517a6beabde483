// String table of DorvaRo.Licensing (indices 0-10, 23, 25 of this assembly's table; the others are unused).
// Values inferred from their call sites.
namespace DorvaRo.Domain;

/// <summary>Placeholder serials that firmware reports instead of a real one (normalized: letters and digits, upper case).</summary>
internal static class BuildLicense
{
    internal static string a() => "TOBEFILLEDBYOEM";
    internal static string b() => "DEFAULTSTRING";
    internal static string c() => "SYSTEMSERIALNUMBER";
    internal static string d() => "BASEBOARDSERIALNUMBER";
    internal static string e() => "NONE";
    internal static string f() => "NA";
    internal static string g() => "NOTAPPLICABLE";
    internal static string h() => "NOTSPECIFIED";
    internal static string i() => "UNKNOWN";
    internal static string j() => "OEM";
    internal static string k() => "03000200040005000006000700080009";
}

internal static class BuildSecurity
{
    /// <summary>Envelope signature algorithm: ECDSA P-256 with SHA-256.</summary>
    internal static string x() => "ES256";
}

internal static class BuildStrings
{
    /// <summary>Edition code of a payload that names none: the lowest paid edition.</summary>
    internal static string z() => "standard";
}
