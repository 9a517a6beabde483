namespace DorvaRo.Domain.Interfaces;

/// <summary>Protects credential token values at rest and reads them back.</summary>
public interface IIntegrationSecrets
{
    /// <summary>
    /// The output is the at-rest form; Unprotect turns it back into plain text.
    /// </summary>
    string Protect(string plainText);
    string Unprotect(string stored);
}
