// Restores the inspector's holder of glyphs, fonts and resource keys, lost with its resource, from its call sites.
// (Elsewhere "Ui" is an alias of Resources.UiStrings; this class only serves the files of DorvaRo.UI.Controls.)
namespace DorvaRo.UI.Controls;

/// <summary>Glyphs, fonts and resource keys of the message inspector.</summary>
internal static class Ui
{
    /// <summary>Monospace font of the field column.</summary>
    public const string FontTable = "Consolas";

    /// <summary>Shown for a message type or version the message does not state.</summary>
    public const string Norm = "?";

    /// <summary>Separator between listed problems.</summary>
    public const string Dot = " · ";

    /// <summary>Glyphs of the message navigator buttons.</summary>
    public static class Nav
    {
        public static string Previous() => "◀";
        public static string Next() => "▶";
    }

    /// <summary>Status glyphs in front of the problems line.</summary>
    public static class Glyph
    {
        public const string Warning = "⚠";
        public const string Valid = "✔";
    }

    /// <summary>Resource keys of the inspector.</summary>
    public static class Strings
    {
        public const string ShowEmptyFields = "Inspector.ShowEmptyFields";
        public const string ShowIdentifyingValues = "Inspector.ShowIdentifyingValues";
        public const string ShowIdentifyingValuesHint = "Inspector.ShowIdentifyingValuesHint";
        public const string ColField = "Inspector.ColField";
        public const string ColName = "Inspector.ColName";
        public const string ColValue = "Inspector.ColValue";
        public const string InspectHint = "Inspector.InspectHint";
        public const string InspectorNone = "Inspector.None";
        public const string TissMessage = "Inspector.TissMessage";
        public const string FhirMessage = "Inspector.FhirMessage";
        public const string MessageOf = "Inspector.MessageOf";
        public const string SegmentAll = "Inspector.SegmentAll";
        public const string InspectorProblems = "Inspector.Problems";
        public const string TissReadable = "Inspector.TissReadable";
        public const string FhirResourceReadable = "Inspector.FhirResourceReadable";
    }
}
