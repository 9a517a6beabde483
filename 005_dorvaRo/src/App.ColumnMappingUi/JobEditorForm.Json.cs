/*
 * Fills the job list from the jobs folder, shows the current file label, and builds file names
 * from job names.
 */
using DorvaRo.Localization;
using System.IO;

namespace App.ColumnMappingUi;

/// <summary>File list and shared helpers functions</summary>
internal sealed partial class JobEditorForm
{
    /// <summary>
    /// Runs under _loading so that clearing and refilling the list does not open a job. A missing
    /// folder leaves the list empty. Files are sorted by full path.
    /// </summary>
    private void ListJobs()
    {
        _loading = true;
        _list.Items.Clear();

        if (Directory.Exists(_folder))
        {
            foreach (var file in Directory.EnumerateFiles(_folder, "*.job.json").OrderBy(f => f))
                _list.Items.Add(Path.GetFileName(file));
        }

        _loading = false;
    }

    private void UpdateCurrentFileLabel()
    {
        _lblCurrentFile.Text = _currentFile is null ? L.T(L.JB_NO_FILE) : _currentFile;
        _lblCurrentFile.ForeColor = _currentFile is null ? Color.DimGray : Color.FromArgb(45, 85, 125);
    }

    /// <summary>
    /// Strips characters that are not allowed in file names. A null or fully stripped name falls
    /// back to L.JB_EXPORT_FILE.
    /// </summary>
    private static string Fold(string? s)
    {
        var cleaned = new string((s ?? L.JB_EXPORT_FILE).Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray()).Trim();
        return cleaned.Length == 0 ? L.JB_EXPORT_FILE : cleaned;
    }
}
