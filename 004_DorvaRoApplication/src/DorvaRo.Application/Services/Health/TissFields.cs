/*
 * Classifies TISS field paths by their last name segment and returns a replacement for identifying
 * ones. Code fields get the secret placed between two resource strings, the other listed fields
 * get a fixed resource string, and every other path gets null.
 */
namespace DorvaRo.Application.Services.Health;

/// <summary>
/// The two TISS field classes. Codes get a keyed code tag; the other identifying fields are redacted.
/// </summary>
public static class TissFields
{
    private static readonly HashSet<string> Codes = new(StringComparer.Ordinal)
        { "codigoOperadora", "codigoPrestadorNaOperadora", "codigoBeneficiario", "codigoRegistroANS" };

    private static readonly HashSet<string> Others = new(StringComparer.Ordinal)
        { "nomeBeneficiario", "CBOS", "registroANS", "tipoLogradouro", "logradouro", "codigoIBGE", "chaveNFe" };

    public static bool IsIdentifying(string path) =>
        !path.StartsWith("@_", StringComparison.Ordinal)
        && (Codes.Contains(Local(path)) || Others.Contains(Local(path)));

    public static string? DeidentifyTransform(string path, string secret)
    {
        if (!IsIdentifying(path)) return null;
        return Codes.Contains(Local(path))
            ? Resources.LocalizedStrings.nv() + secret + Resources.LocalizedStrings.bg()
            : Resources.LocalizedStrings.dE();
    }

    private static string Local(string path)
    {
        // Keeps the text after the last dot and drops everything from the first '(' onward, so
        // "guia.beneficiario.codigoBeneficiario(1)" gives "codigoBeneficiario".
        int dot = path.LastIndexOf('.');
        string name = dot < 0 ? path : path[(dot + 1)..];
        int paren = name.IndexOf('(');
        return paren < 0 ? name : name[..paren];
    }
}
