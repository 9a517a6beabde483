using DorvaRo.Localization;

namespace App.Buttons;

/// <summary>A folder setting of the settings dialog: a text box with the folder, the default location shown
/// as its hint while it is empty, and a button to pick the folder.</summary>
internal sealed class QueueInfo : TableLayoutPanel
{
    /// <summary>The folder as typed.</summary>
    public TextBox Box { get; } = new() { Dock = DockStyle.Fill };

    private readonly string _default;

    /// <param name="browse">Whether the row has a button that opens a folder picker.</param>
    /// <param name="readOnly">Whether the folder can only be picked, not typed.</param>
    /// <param name="defaultFolder">The location used while the box is empty, shown as its hint.</param>
    public QueueInfo(bool browse, bool readOnly, string defaultFolder)
    {
        _default = defaultFolder;
        Dock = DockStyle.Fill;
        Height = 30;
        Margin = new Padding(0, 0, 0, 4);
        ColumnCount = 2;
        RowCount = 1;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, browse ? 36f : 0f));
        Box.ReadOnly = readOnly;
        Box.PlaceholderText = defaultFolder;
        Controls.Add(Box, 0, 0);
        if (!browse) return;
        var pick = new Button { Text = L.BROWSE, Dock = DockStyle.Fill, Margin = new Padding(4, 0, 0, 0) };
        pick.Click += (_, _) => Browse();
        Controls.Add(pick, 1, 0);
    }

    /// <summary>The folder that applies: the typed one, else the default.</summary>
    public string Effective => string.IsNullOrWhiteSpace(Box.Text) ? _default : Box.Text.Trim();

    private void Browse()
    {
        using var dlg = new FolderBrowserDialog { SelectedPath = Directory.Exists(Effective) ? Effective : "" };
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Box.Text = dlg.SelectedPath;
    }
}
