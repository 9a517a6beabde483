namespace App.Buttons;

using System;
using System.Collections.Generic;
using DorvaRo.Application.Presets;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using DorvaRo.UI.Controls;
using UiStrings = global::Resources.UiStrings;

internal static partial class ExportHelper
{
    /// <summary>The session details line naming the role's connection profile; none without a profile.</summary>
    internal static IEnumerable<string> ProfileLines(string role, ConnectionProfile? profile)
    {
        if (profile is not null) return [role + UiStrings.LabelSeparator() + RunReport.Label(profile)];
        return [];
    }

    /// <summary>The session details lines describing a role's source picker.</summary>
    internal static IEnumerable<string> SourceLines(string role, SourcePickerControl picker)
    {
        foreach (var line in ProfileLines(role, picker.SelectedProfile)) yield return line;
        if (picker.Kind == SourceKind.Query)
        {
            if (picker.Query.Length > 0) yield return role + UiStrings.RoleSeparator() + L.T(UiStrings.SqlSourceLabel()) + UiStrings.LabelSeparator() + picker.Query.ReplaceLineEndings(UiStrings.LineBreakReplacement());
            yield break;
        }
        if (picker.ObjectName.Length > 0) yield return role + UiStrings.RoleSeparator() + L.T(UiStrings.SqlSourceLabel()) + UiStrings.LabelSeparator() + picker.ObjectName;
        if (picker.KeyColumn.Length > 0) yield return role + UiStrings.RoleSeparator() + L.T(UiStrings.KeyColumnLabel()) + UiStrings.LabelSeparator() + picker.KeyColumn;
        if (picker.ApplyWhere && picker.Where.Length > 0) yield return role + UiStrings.RoleSeparator() + L.T(UiStrings.WhereLabel()) + UiStrings.LabelSeparator() + picker.Where;
    }

    /// <summary>The session details line naming the chosen <c>file</c>, or a not-set marker.</summary>
    internal static IEnumerable<string> FileLines(string? file)
        => [L.T(UiStrings.QueryFileLabel()) + UiStrings.LabelSeparator() + (string.IsNullOrEmpty(file) ? UiStrings.NotSet() : file)];

    /// <summary>Appends a line to a run log: the time in grey, then the text in its colour.</summary>
    internal static void AppendStamped(System.Windows.Forms.RichTextBox log, string text, System.Drawing.Color color)
    {
        AppendColored(log, "[" + DateTime.Now.ToString("HH:mm:ss") + "] ", System.Drawing.Color.DimGray);
        AppendColored(log, text + Environment.NewLine, color);
    }

    /// <summary>Appends text to a run log in a colour and scrolls to it.</summary>
    internal static void AppendColored(System.Windows.Forms.RichTextBox log, string text, System.Drawing.Color color)
    {
        log.SelectionStart = log.TextLength;
        log.SelectionColor = color;
        log.AppendText(text);
        log.ScrollToCaret();
    }

    /// <summary>Copies the selected text, or the whole output when nothing is selected, to the clipboard.</summary>
    internal static void CopyText(System.Windows.Forms.RichTextBox log)
    {
        var text = log.SelectionLength  > 0 ? log.SelectedText : log.Text;
        if (string.IsNullOrEmpty(text)) return;

        text = text.Replace(UiStrings.EmDash(), UiStrings.Hyphen());
        try { System.Windows.Forms.Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }
}
