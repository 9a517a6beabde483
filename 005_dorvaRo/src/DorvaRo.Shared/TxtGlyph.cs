// Restores a small holder of constants that the program uses but that was lost, from its call sites.
// Its namespace is the one the data generation panel imports for it.

namespace DorvaRo.Shared;

/// <summary>Glyphs in front of log lines.</summary>
internal static class TxtGlyph
{
    public const string Ok = "✔";
    public const string Ng = "✖";
}
