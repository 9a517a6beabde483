using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.Buttons;

/// <summary>
/// Owner-drawn dropdown combo: slim rows, and optional grouping — non-selectable header rows
/// drawn in a brand-blue style, with values indented beneath whichever header they follow.
/// Selection skips over header rows.
/// </summary>
internal sealed class HeaderComboBox : ComboBox
{
    private const int ItemIndent = 18;

    private static readonly Color HeaderBack = Color.FromArgb(236, 240, 246);
    private static readonly Color HeaderLine = Color.FromArgb(208, 215, 226);
    private static readonly Lazy<Image> LockIcon = new(() => IconFactory.LockIcon(false));

    /// <summary>
    /// Non-selectable header row, recognised by its type.
    /// </summary>
    public sealed record HeaderItem(string Text)
    {
        public override string ToString() => Text;
    }

    private Font? _headerFont;
    private int _lastIndex = -1;

    public HeaderComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 20;           // re-derived from Font in OnFontChanged once a font is set
        MaxDropDownItems = 30;     // popup shows up to this many rows
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        if (SelectedItem is HeaderItem)   // a header slipped through — move on
        {
            // A new index at or past the last real selection means the user moved down, so skip
            // down; otherwise skip up. If nothing lies that way, try the other way, and clear the
            // selection if every row is a header.
            var step = SelectedIndex >= _lastIndex ? 1 : -1;
            // Setting SelectedIndex re-enters this method, which raises the event for the row that
            // lands. Returning keeps the event from being raised for the header.
            SelectedIndex = NextSelectable(SelectedIndex, step)
                            ?? NextSelectable(SelectedIndex, -step) ?? -1;
            return;
        }
        // Only non-header rows are recorded, so the direction check always compares against a real
        // selection.
        _lastIndex = SelectedIndex;
        base.OnSelectedIndexChanged(e);
    }

    /// <summary>
    /// The nearest selectable index reachable by walking <paramref name="step"/> from
    /// <paramref name="from"/> — or <c>null</c> when no selectable row lies ahead in that
    /// direction (e.g. only header rows below). Always strictly past <paramref name="from"/>.
    /// </summary>
    private int? NextSelectable(int from, int step)
    {
        for (var i = from + step; i >= 0 && i < Items.Count; i += step)
            if (Items[i] is not HeaderItem) return i;
        return null;
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // The bold header font is derived from the old font and must be rebuilt for the new one.
        _headerFont?.Dispose();
        _headerFont = null;   // rebuilt lazily, bolded, from the new font
        // Rows are at least ItemIndent tall and 4 px above the font height, e.g. font height 15
        // gives 19.
        ItemHeight = Math.Max(ItemIndent, Font.Height + 4);
        base.OnFontChanged(e);
    }

    /// <summary>Per-item lock predicate (true → that row shows a lock icon). Display-only —
    /// the owner decides which rows to seal; not meant for the WinForms designer.</summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public Func<object, bool>? IsLocked { get; set; }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Item type decides header drawing.
        DrawItemContent(this, e, e.Index >= 0 ? (Items[e.Index] as HeaderItem)?.Text : null,
            ref _headerFont);
        // No icon for headers or the collapsed box, or when IsLocked is null or returns false.
        if (e.Index < 0 || Items[e.Index] is HeaderItem
            || (e.State & DrawItemState.ComboBoxEdit) != 0
            || IsLocked?.Invoke(Items[e.Index]) != true) return;

        var icon = LockIcon.Value;
        // Centres the icon vertically and keeps it 6 px from the right edge, e.g. a 20 px row and
        // a 16 px icon give a 2 px offset.
        var y = e.Bounds.Top + (e.Bounds.Height - icon.Height) / 2;
        e.Graphics.DrawImage(icon, e.Bounds.Right - icon.Width - 6, y, icon.Width, icon.Height);
    }

    /// <summary>
    /// Shared row renderer for combos that group dropdown rows — header rows are plain
    /// non-selectable text drawn in a light band. <paramref name="headerText"/> is the
    /// row's header label, or <c>null</c> for a normal row; the cached header font is
    /// created bold from the item's or the combo's font.
    /// </summary>
    public static void DrawItemContent(ComboBox combo, DrawItemEventArgs e,
        string? headerText, ref Font? headerFont)
    {
        if (e.Index < 0) { e.DrawBackground(); return; }
        var isEdit = (e.State & DrawItemState.ComboBoxEdit) != 0;   // the collapsed, drawn box

        // In the collapsed box a header falls through and is drawn as plain text.
        if (headerText != null && !isEdit)
        {
            using var bg = new SolidBrush(HeaderBack);
            e.Graphics.FillRectangle(bg, e.Bounds);
            using var line = new Pen(HeaderLine);
            e.Graphics.DrawLine(line, e.Bounds.Left, e.Bounds.Bottom - 1,
                e.Bounds.Right, e.Bounds.Bottom - 1);

            // The caller holds this cached font through the ref parameter and disposes it.
            headerFont ??= new Font(e.Font ?? combo.Font, FontStyle.Bold);
            var textRect = new Rectangle(
                e.Bounds.Left + 6, e.Bounds.Top, e.Bounds.Width - 6, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, headerText, headerFont, textRect,
                UiBuilders.BrandNavy, TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                                              | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            return;
        }

        e.DrawBackground();
        var selected = (e.State & DrawItemState.Selected) != 0;
        var broughtUp = (e.State & DrawItemState.ComboBoxEdit) != 0;
        var indent = broughtUp ? 2 : ItemIndent;   // the collapsed box is not indented
        var textRect2 = new Rectangle(
            e.Bounds.Left + indent, e.Bounds.Top, e.Bounds.Width - indent, e.Bounds.Height);
        TextRenderer.DrawText(
            e.Graphics, combo.GetItemText(combo.Items[e.Index]),
            e.Font ?? combo.Font, textRect2,
            selected ? SystemColors.HighlightText
                     : combo.Enabled ? SystemColors.ControlText : SystemColors.GrayText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                                 | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // The focus rectangle is drawn only when focused and the system has not suppressed it.
        if ((e.State & DrawItemState.Focus) != 0 && (e.State & DrawItemState.NoFocusRect) == 0)
            e.DrawFocusRectangle();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _headerFont?.Dispose();
        base.Dispose(disposing);
    }
}
