using DorvaRo.Application.Services;

namespace DorvaRo.Application.Cli;

/// <summary>The decrypted secret of a job's obfuscation rules, applied to each rule: a hash rule without
/// its own salt takes the secret as its salt, so the hashed values cannot be reversed by hashing guesses
/// without the secret. Other rules are kept as written.</summary>
internal sealed class ObfuscationDecryptState
{
    /// <summary>The job's secret, in clear.</summary>
    public string? secret;

    public string MaskSecret(KeyValuePair<string, string> rule)
    {
        var value = rule.Value ?? "";
        return value.Trim().Equals(ObfuscationRule.HashRule, StringComparison.OrdinalIgnoreCase)
            ? ObfuscationRule.HashRule + secret
            : value;
    }
}
