namespace DorvaRo.Application.Services.Health;

/// <summary>The columns a health message row carries beside its own fields.</summary>
internal static class Tabular
{
    /// <summary>The item's place in the text, from one.</summary>
    public const string RowNumber = "rowNumber";

    /// <summary>The problems found in the item, joined.</summary>
    public const string Problems = "problems";
}
