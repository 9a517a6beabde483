namespace DorvaRo.Application.Services;

/// <summary>Number formats used with the invariant culture or in counts shown to the user.</summary>
internal static class Invariant
{
    public const string N0 = "N0";
    public const string F2 = "F2";
    public const string NumberF3 = "F3";
}
