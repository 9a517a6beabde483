using App.Buttons;
using DorvaRo.Localization;

namespace DorvaRo.UI;

/// <summary>
/// The completion list of the SQL editor: a borderless window under the caret that never takes the
/// focus from the editor. The editor moves the selection with the arrow keys and accepts it with
/// Enter/Tab; a click on an item raises <see cref="ItemClicked"/>.
/// </summary>
public sealed class SuggestPopup : Form
{
    private const int MaxVisibleItems = 12;
    private const int MinWidth = 180;
    private const int MaxWidth = 520;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const int WmMouseActivate = 0x0021;
    private const int MaNoActivate = 3;

    private readonly ListBox _list;

    /// <summary>An item was clicked; <see cref="Selected"/> holds it.</summary>
    public event Action? ItemClicked;

    public SuggestPopup()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        ControlBox = false;
        MinimizeBox = MaximizeBox = false;
        _list = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            TabStop = false,
            Font = new Font(Fonts.Mono, 9.5f)
        };
        _list.MouseClick += (_, e) =>
        {
            var index = _list.IndexFromPoint(e.Location);
            if (index < 0) return;
            _list.SelectedIndex = index;
            ItemClicked?.Invoke();
        };
        Controls.Add(_list);
    }

    /// <summary>The highlighted item, or null.</summary>
    public string? Selected => _list.SelectedItem as string;

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= WsExNoActivate | WsExToolWindow;
            return cp;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // A click must not activate the list: the editor keeps the focus and the caret.
        if (m.Msg == WmMouseActivate)
        {
            m.Result = (IntPtr)MaNoActivate;
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>Replaces the items; the first one is highlighted.</summary>
    public void SetItems(IReadOnlyList<string> items)
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var item in items) _list.Items.Add(item);
        _list.SelectedIndex = items.Count > 0 ? 0 : -1;
        _list.EndUpdate();
    }

    /// <summary>Moves the highlight by <paramref name="delta"/> items, staying on the list.</summary>
    public void MoveSelection(int delta)
    {
        if (_list.Items.Count == 0) return;
        var index = _list.SelectedIndex < 0 ? 0 : _list.SelectedIndex + delta;
        _list.SelectedIndex = Math.Max(0, Math.Min(_list.Items.Count - 1, index));
    }

    /// <summary>Shows the list with its top-left corner at <paramref name="screenPoint"/>, or above the line
    /// (<paramref name="lineHeight"/> higher) when it would not fit below it on the screen.</summary>
    public void ShowAt(IWin32Window owner, Point screenPoint, int lineHeight)
    {
        var widest = 0;
        foreach (var item in _list.Items)
            widest = Math.Max(widest, TextRenderer.MeasureText(item.ToString(), _list.Font).Width);
        var width = Math.Max(MinWidth, Math.Min(MaxWidth, widest + SystemInformation.VerticalScrollBarWidth + 12));
        var height = Math.Min(_list.Items.Count, MaxVisibleItems) * _list.ItemHeight + 4;

        var area = Screen.FromPoint(screenPoint).WorkingArea;
        var x = Math.Max(area.Left, Math.Min(screenPoint.X, area.Right - width));
        var y = screenPoint.Y + height > area.Bottom ? screenPoint.Y - lineHeight - height : screenPoint.Y;
        Bounds = new Rectangle(x, Math.Max(area.Top, y), width, height);
        if (Visible) return;
        // Mono gives a form the focus when it is shown, whatever ShowWithoutActivation says: the editor would lose
        // it and close the list. A disabled form can't take it.
        if (UiBuilders.IsMono) Enabled = false;
        Show(owner);
        Enabled = true;
    }
}
