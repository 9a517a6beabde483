/*
 * A modal WinForms dialog that lets the user check and reorder a list of names, opened and read
 * through PickOrder. The constructor fills a CheckedListBox through Populate, starting from the
 * current order when it is non-empty and otherwise from the source order. Any source names missing
 * from that starting order are appended in source order. Buttons check or uncheck every item,
 * rebuild the list in source order while keeping the checks, and move the selected item up or
 * down. OK is refused while nothing is checked, and PickOrder then reads the checked names in list
 * order.
 */
using System.Linq;
using App.Buttons;
using DorvaRo.Localization;

namespace App.ColumnMappingUi;

internal sealed class OrderDialog : System.Windows.Forms.Form
{
    /// <summary>
    /// The full reference order. Populate appends any of its names that are absent from the order
    /// it is given, and the reset handler rebuilds the list from it.
    /// </summary>
    readonly System.Collections.Generic.IReadOnlyList<string> _sourceOrder;
    readonly System.Windows.Forms.CheckedListBox _list = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        CheckOnClick = true,
        IntegralHeight = false,
        BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
    };

    OrderDialog(string sourceLabel, System.Collections.Generic.IReadOnlyList<string> sourceOrder, System.Collections.Generic.IReadOnlyList<string> current)
    {
        _sourceOrder = sourceOrder;
        Text = L.T(Resources.UiStrings.Gl(), sourceLabel);
        ClientSize = new(560, 560);
        MinimumSize = new(460, 420);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);
        // When current is null or empty, checkedNames is null and every item starts checked.
        // Otherwise only names in current are checked. For example, source [A,B,C] with current
        // [C,A] gives C and A checked, then B unchecked.
        Populate(current is { Count: > 0 } ? current : sourceOrder, current is { Count: > 0 } ? current : null);

        var all = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.GM()));
        var none = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.Gm()));
        var reset = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.GN()));
        all.Click += (_, _) => SetAll(true);
        none.Click += (_, _) => SetAll(false);
        // Selected() is read before Populate clears the items, so the checked set survives the
        // reordering.
        reset.Click += (_, _) => Populate(_sourceOrder, Selected());
        var selectionButtons = UiBuilders.CreateFlowPanel(System.Windows.Forms.DockStyle.Top);
        selectionButtons.Controls.AddRange([all, none, reset]);

        var up = UiBuilders.CreateIconButton(Resources.UiStrings.Gn()); var down = UiBuilders.CreateIconButton(Resources.UiStrings.GO());
        up.Dock = down.Dock = System.Windows.Forms.DockStyle.Top;
        up.AccessibleName = Resources.UiStrings.Go(); down.AccessibleName = Resources.UiStrings.GP();
        up.Click += (_, _) => MoveSelected(-1);
        down.Click += (_, _) => MoveSelected(1);
        // The width is the button width plus the 8-pixel left padding.
        var movePanel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Right, Width = up.Width + 8, Padding = new(8, 0, 0, 0) };
        // Top-docked controls added later dock first and sit higher, so adding down before up puts
        // up on top.
        movePanel.Controls.Add(down); movePanel.Controls.Add(up);

        var note = new System.Windows.Forms.Label { Text = L.T(Resources.UiStrings.Gp()), Dock = System.Windows.Forms.DockStyle.Bottom, Height = 52, ForeColor = System.Drawing.Color.Gray, Font = new(L.UiFont, 8.25f), Padding = new(0, 6, 0, 0) };
        var ok = UiBuilders.CreatePrimaryButton(Resources.UiStrings.aE()); var cancel = UiBuilders.CreateSecondaryButton(L.T(Resources.UiStrings.Bi()));
        cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        ok.Click += (_, _) =>
        {
            // With nothing checked, the error is shown and DialogResult stays unset, so the dialog
            // remains open.
            if (_list.CheckedItems.Count == 0) { UiBuilders.ShowError(this, L.T(Resources.UiStrings.GQ())); return; }
            DialogResult = System.Windows.Forms.DialogResult.OK;
        };
        var bottom = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Height = 44, Padding = new(0, 6, 0, 0) };
        bottom.Controls.AddRange([cancel, ok]); AcceptButton = ok; CancelButton = cancel;
        var body = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new(10, 6, 10, 8) };
        // The list is added first with Fill, so it takes whatever space the docked panels leave;
        // bottom is added after note, so it sits below it.
        body.Controls.Add(_list); body.Controls.Add(movePanel); body.Controls.Add(selectionButtons); body.Controls.Add(note); body.Controls.Add(bottom);
        Controls.Add(body);
        Controls.Add(UiBuilders.CreateSectionHeader(Text, null));
    }

    public static System.Collections.Generic.List<string> PickOrder(System.Windows.Forms.IWin32Window owner, string sourceLabel, System.Collections.Generic.IReadOnlyList<string> available, System.Collections.Generic.IReadOnlyList<string> current)
    {
        using var dialog = new OrderDialog(sourceLabel, available, current);
        // Any close other than OK returns null.
        if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
        var selected = dialog.Selected();
        // If the checked names match available exactly in order, ignoring case, an empty list is
        // returned instead. An empty list therefore means every name is checked in source order,
        // while null means the dialog was cancelled.
        return selected.SequenceEqual(available, System.StringComparer.OrdinalIgnoreCase) ? [] : selected;
    }

    void Populate(System.Collections.Generic.IReadOnlyList<string> order, System.Collections.Generic.IReadOnlyList<string> checkedNames)
    {
        var existing = new System.Collections.Generic.HashSet<string>(order, System.StringComparer.OrdinalIgnoreCase);
        var checkedSet = checkedNames == null ? null : new System.Collections.Generic.HashSet<string>(checkedNames, System.StringComparer.OrdinalIgnoreCase);
        // For example, order [C,A] with source [A,B,C] gives [C,A,B]. Duplicates already in order
        // are kept.
        var ordered = order.Concat(_sourceOrder.Where(name => !existing.Contains(name))).ToList();
        _list.Items.Clear();
        foreach (var name in ordered) _list.Items.Add(name, checkedSet == null || checkedSet.Contains(name));
    }
    /// <summary>
    /// The index-based Where keeps the list's current order.
    /// </summary>
    System.Collections.Generic.List<string> Selected() => _list.Items.Cast<string>().Where((_, i) => _list.GetItemChecked(i)).ToList();
    void SetAll(bool value) { for (var i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, value); }
    void MoveSelected(int direction)
    {
        var i = _list.SelectedIndex; var j = i + direction;
        // Does nothing when no item is selected or when the move would pass either end.
        if (i < 0 || j < 0 || j >= _list.Items.Count) return;
        var item = _list.Items[i]; var was = _list.GetItemChecked(i);
        // RemoveAt and Insert drop the check state, so it is restored from was. The selection
        // follows the item so that repeated clicks keep moving it.
        _list.Items.RemoveAt(i); _list.Items.Insert(j, item); _list.SetItemChecked(j, was); _list.SelectedIndex = j;
    }
}
