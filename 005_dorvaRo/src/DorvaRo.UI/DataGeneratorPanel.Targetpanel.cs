/*
 * Two status outputs: Rowsmessage sends text to StatusChanged subscribers and also logs it in red
 * for errors, and Log appends a timestamped coloured line to the log box.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.UI;

public sealed partial class DataGeneratorPanel
{
    // ---------------------------------------------- status channels

    /// <summary>Raises StatusChanged and, on error, also logs the text in red.</summary>
    private void Rowsmessage(string text, bool error = false)
    {
        StatusChanged?.Invoke(text);
        if (error) Log(text, Color.OrangeRed);
    }

    private void Log(string line, Color color)
    {
        // Blank lines are skipped, timestamp included.
        if (string.IsNullOrWhiteSpace(line))
            return;

        // Moving the selection to the end makes the colour changes apply to the appended text.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = Color.DimGray;
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] ");
        _log.SelectionColor = color;
        _log.AppendText(line + Environment.NewLine);
        _log.ScrollToCaret();
    }
}
