/*
 * Shows a dialog that lists release history entries, one stacked panel per entry, and highlights
 * and tags the entry that matches the running version. The constructor only builds the layout and
 * shows a loading message. Fetching starts when the form is first shown: LoadAsync asks the
 * provider for entries and hands each one to BuildItem. A failed fetch is treated like an empty
 * result, so the user sees the no-releases text rather than an error.
 */
using System.Globalization;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Update;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

/// <summary>
/// "Sürüm Notları" ekranı — sürüm geçmişini (en yeniden eskiye) listeler; çalışan sürümü
/// vurgular ve işaretler. Kayıt yoksa durum satırında bunu gösterir.
/// </summary>
internal sealed class ReleaseHistoryForm : Form
{
    private readonly IReleaseHistoryProvider _history;
    private readonly string _currentVersion;
    private readonly FlowLayoutPanel _list;
    private readonly Label _status;

    public ReleaseHistoryForm(IReleaseHistoryProvider history, string currentVersion)
    {
        _history = history;
        _currentVersion = currentVersion;

        // AutoSize lets the list grow with its entries, and the enclosing panel's AutoScroll adds
        // scrolling once they outgrow the window.
        _list = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Padding = new Padding(4)
        };

        _status = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 28,
            ForeColor = Color.Gray,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0)
        };

        Text = L.T(Strings.ReleaseNotesFormTitle);
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(480, 440);
        MinimumSize = new Size(360, 240);
        Font = new Font(L.UiFont, 9.5f);

        FormIconHelper.ApplyFormIcon(this);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(8) };
        scroll.Controls.Add(_list);

        // Kapat düğmesi sağ dibe dokunur; boyut değişince konumu yeniden hesaplanır.
        var ok = new Button { Text = L.T(Strings.Close), DialogResult = DialogResult.OK, Size = new Size(110, 30), Anchor = AnchorStyles.Right };
        var okRow = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        okRow.Controls.Add(ok);
        // Keeps the button 10 px from the right edge after every resize; the next line places it
        // for the initial size, before any Resize fires.
        okRow.Resize += (_, _) => ok.Location = new Point(okRow.Width - ok.Width - 10, 7);
        ok.Location = new Point(okRow.Width - ok.Width - 10, 7);
        // The scroll panel is added first so its Fill dock takes only the space left after the
        // status label docks top and the button row docks bottom.
        Controls.Add(scroll);
        Controls.Add(_status);
        Controls.Add(okRow);
        // Both Enter and Esc close the dialog with the OK result.
        CancelButton = AcceptButton = ok;
        _status.Text = L.T(Strings.Loading);

        // Loading waits for Shown so the window appears with the loading text before the provider
        // call completes.
        Shown += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        IReadOnlyList<DorvaRo.Domain.Entities.ReleaseHistoryEntry> entries;
        // Any exception from the provider becomes an empty list, which takes the no-releases path
        // below.
        try { entries = await _history.GetAsync(); } catch { entries = Array.Empty<DorvaRo.Domain.Entities.ReleaseHistoryEntry>(); }

        // With no entries the status label stays visible and the list stays empty.
        if (entries.Count == 0) { _status.Text = L.T(Strings.ReleaseNotesNone); return; }

        _status.Visible = false;
        // Layout is suspended while panels are added, so the list lays out once at the end instead
        // of after each panel.
        _list.SuspendLayout();
        foreach (var e in entries)
            _list.Controls.Add(BuildItem(e));
        _list.ResumeLayout();
    }

    /// <summary>Tek bir sürüm için satır paneli: başlık (sürüm + tarih) + isteğe bağlı açıklama.</summary>
    private FlowLayoutPanel BuildItem(DorvaRo.Domain.Entities.ReleaseHistoryEntry entry)
    {
        var item = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 0, 8),
            Width = 430
        };

        // A match needs ReleaseVersion.Normalize to produce the identical string for both
        // versions, since the comparison is ordinal.
        bool current = IsCurrent(entry.Version, _currentVersion);
        var header = new Label
        {
            AutoSize = true,
            Font = new Font(L.UiFont, 9.5f),
            ForeColor = current ? Color.FromArgb(0x1A, 0x36, 0x5D) : SystemColors.ControlText,
            Text = current
                ? $"v{entry.Version}  ·  {Date(entry.ReleasedUtc)}  ·  {L.T(Strings.ReleaseCurrentBadge)}"
                : $"v{entry.Version}  ·  {Date(entry.ReleasedUtc)}",
            Margin = new Padding(2, 6, 2, 0)
        };
        item.Controls.Add(header);

        // The description label is added only when a description exists. Its 430 px maximum width
        // with zero height makes it wrap and grow downward.
        if (entry.Description is { } desc)
        {
            item.Controls.Add(new Label
            {
                Text = desc,
                AutoSize = true,
                MaximumSize = new Size(430, 0),
                Margin = new Padding(2, 1, 2, 0)
            });
        }

        return item;
    }

    private static bool IsCurrent(string entryVersion, string currentVersion)
        => string.Equals(Normalize(entryVersion), Normalize(currentVersion), StringComparison.Ordinal);

    private static string Normalize(string v) => ReleaseVersion.Normalize(v);

    private static string Date(DateTimeOffset? d)
        => d is { } t ? t.ToLocalTime().ToString(Strings.DateTimeFormat, CultureInfo.InvariantCulture) : Strings.ReleaseNotesNoDate;
}
