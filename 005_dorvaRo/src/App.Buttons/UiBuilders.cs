#region

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorvaRo.Localization;

#endregion

namespace App.Buttons;

/// <summary>
/// Shared builders for the screens' surfaces — section headers, toolbars, buttons, labelled
/// rows, group boxes and column layouts — so the UI stays uniform across the program.
/// </summary>
internal static class UiBuilders {
    private static readonly Font ScreenFont = new(L.UiFont, 9.5f);
    public static readonly Color BrandNavy = Color.FromArgb(23, 43, 77);

    public const int LabelColWidth = 150;
    public const int Gap = 6;
    public const int RowHeight = 30;
    public const int WrappedRowHeight = 40;
    public const int TallRowHeight = 64;
    public const int CheckRowHeight = 24;
    public const int ControlHeight = 26;
    public const int TrailingColWidth = 120;
    public const int GroupPadding = 8;
    public const int ColumnGap = 16;

    public const int PrimaryButtonWidth = 160;
    public const int PrimaryButtonHeight = 30;

    public const int SecondaryButtonWidth = 110;
    public const int SecondaryButtonHeight = 30;

    public const int IconButtonWidth = 34;

    /// <summary>Runs on Mono, whose Windows Forms differs from Windows' where this is checked.</summary>
    public static readonly bool IsMono = Type.GetType("Mono.Runtime") is not null;

    /// <summary>
    /// Builds the section header band: the upper-cased section title on a navy caption at the
    /// left, the optional toolbar filling the rest of the row, and a thin navy line below both.
    /// </summary>
    public static TableLayoutPanel CreateSectionHeader(string title, ToolStrip? toolbar = null)
    {
        var caption = new Label
        {
            Text = title.ToUpperInvariant(),
            AutoSize = true,
            Dock = DockStyle.Fill,
            MinimumSize = new Size(130, 0),
            Margin = Padding.Empty,
            Padding = new Padding(GroupPadding, 0, Gap * 2, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(L.UiFont, 9F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = BrandNavy
        };
        // Mono measures an auto-sized label within its minimum width, so a longer title wraps and loses its
        // last words: there the minimum is the title's own width.
        if (IsMono)
            caption.MinimumSize = new Size(Math.Max(caption.MinimumSize.Width, caption.PreferredWidth), 0);

        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(Gap, Gap, Gap, 0),
            Margin = Padding.Empty,
            ColumnCount = 2,
            RowCount = 2
        };
        // The caption column keeps its own width while the toolbar column fills whatever
        // the window leaves over.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, 2));
        row.Controls.Add(caption, 0, 0);
        if (toolbar != null)
        {
            toolbar.Dock = DockStyle.Fill;
            toolbar.Margin = Padding.Empty;
            row.Controls.Add(toolbar, 1, 0);
        }

        // A line across the whole band, in a row of its own so it leaves the height of the
        // caption row untouched.
        var divider = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = BrandNavy
        };
        row.Controls.Add(divider, 0, 1);
        row.SetColumnSpan(divider, 2);
        return row;
    }

    /// <summary>
    /// Builds a <see cref="ToolStrip"/> hosting the given items, plus a separator between
    /// neighbouring non-separator items.
    /// </summary>
    public static ToolStrip CreateToolStrip(params ToolStripItem[] items)
    {
        var strip = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
            ImageScalingSize = new Size(ColumnGap, ColumnGap),
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(Gap, 0, 0, 0)
        };
        strip.Items.AddRange(items);
        return AddSeparators(strip);
    }

    /// <summary>
    /// Inserts a separator between every pair of neighbouring non-separator items.
    /// </summary>
    public static ToolStrip AddSeparators(ToolStrip strip)
    {
        for (var i = strip.Items.Count - 1; i > 0; i--)
            if (strip.Items[i] is not ToolStripSeparator && strip.Items[i - 1] is not ToolStripSeparator)
                strip.Items.Insert(i, new ToolStripSeparator());
        return strip;
    }

    /// <summary>
    /// A toolbar button: text plus optional icon and a tooltip. Returned unparented so the
    /// caller decides where it lives.
    /// </summary>
    public static ToolStripButton CreateToolStripButton(string text, Image? icon, string hint, Action click)
    {
        var button = new ToolStripButton(text, icon)
        {
            DisplayStyle = icon == null ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = hint
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Height-30 primary action button, at least <see cref="PrimaryButtonWidth"/> wide.</summary>
    public static Button CreatePrimaryButton(string text) => WidePrimary(text, PrimaryButtonWidth, PrimaryButtonHeight);

    /// <summary>Height-30 secondary action button, at least <see cref="SecondaryButtonWidth"/> wide.</summary>
    public static Button CreateSecondaryButton(string text) => WidePrimary(text, SecondaryButtonWidth, SecondaryButtonHeight);

    /// <summary>Fixed-width narrow (34), 26px single-glyph/short-text button, docked left.</summary>
    public static Button CreateIconButton(string glyph) => new()
    {
        Text = glyph,
        AutoSize = false,
        Width = IconButtonWidth,
        Height = ControlHeight,
        Margin = new Padding(0),
        Dock = DockStyle.Left
    };

    /// <summary>
    /// A button of the given height and minimum width. When the label is wider than
    /// <paramref name="width"/> the button grows to fit it rather than clipping the text.
    /// </summary>
    private static Button WidePrimary(string text, int width, int height)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = false,
            Height = height,
            Margin = new Padding(0, 0, Gap, 0)
        };
        var contentWidth = TextRenderer.MeasureText(text, ScreenFont).Width + 22;
        button.Width = Math.Max(width, contentWidth);
        return button;
    }

    /// <summary>
    /// A wrapping flow panel that sizes itself to its content, with a minimum height of one
    /// row plus padding.
    /// </summary>
    public static FlowLayoutPanel CreateFlowPanel(DockStyle dock) => new()
    {
        Dock = dock,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(0, RowHeight + (2 * GroupPadding)),
        Padding = new Padding(GroupPadding, Gap, GroupPadding, Gap),
        Margin = Padding.Empty,
        WrapContents = true
    };

    /// <summary>
    /// Builds the edit-grid row for a labelled control as a table: a fixed-width label
    /// column beside a stretching control column. When <paramref name="trailing"/> is
    /// given, a third column holds the row's secondary control.
    /// </summary>
    public static TableLayoutPanel CreateLabeledRow(string label, Control control, Control? trailing = null)
    {
        // A multiline field is a fixed-height block, not a wrapped single-row line.
        var multiline = control is TextBox { Multiline: true };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = multiline ? TallRowHeight : RowNeedsWrap(label) ? WrappedRowHeight : RowHeight,
            Margin = new Padding(0),
            ColumnCount = trailing == null ? 2 : 3,
            RowCount = 1
        };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // Mono's ErrorProvider adds its icon to the field's parent as a control of its own; in a new row it
        // would squeeze the label and the field to a line, in a new column it sits at the end of the row.
        if (IsMono)
            table.GrowStyle = TableLayoutPanelGrowStyle.AddColumns;
        // A narrow left-docked button gets a narrow trailing column of its own.
        var trailingButton = trailing as Button;
        var narrowTrailingButton = trailingButton is not null && trailing!.Dock == DockStyle.Left && trailingButton.Width <= IconButtonWidth + 4;
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LabelColWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        if (trailing != null)
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, narrowTrailingButton ? WrappedRowHeight : Math.Max(TrailingColWidth, trailing.Width + Gap)));
        table.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill, Margin = new Padding(0, 0, Gap, 0) }, 0, 0);
        ApplyInputLayout(control);
        table.Controls.Add(control, 1, 0);
        if (trailing != null)
        {
            trailing.Dock = DockStyle.None;
            // Beside a multiline field a narrow button fills its whole cell.
            trailing.Anchor = multiline && narrowTrailingButton ? AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom : AnchorStyles.Left | AnchorStyles.Right;
            if (!(multiline && narrowTrailingButton))
                trailing.Height = ControlHeight;
            trailing.Margin = new Padding(Gap, 2, 0, 2);
            table.Controls.Add(trailing, 2, 0);
        }

        return table;
    }

    private static bool RowNeedsWrap(string label)
    {
        return label.Length > 0 && TextRenderer.MeasureText(label, ScreenFont).Width > 140;
    }

    /// <summary>
    /// Gives every field control the same look inside a labelled row: a NumericUpDown keeps
    /// its own height at a fixed width; combo boxes, single-line text boxes, check boxes and
    /// buttons stretch horizontally; everything else fills its cell.
    /// </summary>
    public static void ApplyInputLayout(Control control)
    {
        control.Margin = new Padding(0, 3, 0, 3);
        if (control is NumericUpDown)
        {
            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Left;
            control.Width = 140;
        }
        else if (control is ComboBox or TextBox { Multiline: false } or CheckBox or Button)
        {
            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        }
        else
        {
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 2, 0, 2);
        }
    }

    /// <summary>A 50px number box ranging from 1 to 4, starting at 1.</summary>
    public static NumericUpDown CreateNumericUpDown() => new()
    {
        Minimum = 1,
        Maximum = 4,
        Value = 1,
        Width = 50
    };

    /// <summary>
    /// Two number boxes on one line, separated by a caption: the first box, then the caption
    /// followed by the second box.
    /// </summary>
    public static TableLayoutPanel CreateNumericRangeRow(NumericUpDown first, NumericUpDown second)
    {
        var secondLabel = new Label { Text = L.T(Resources.UiStrings.RangeSeparator()), AutoSize = true };
        var inner = CreatePairRow(first, CreatePairRow(secondLabel, second));

        first.Width = SecondaryButtonWidth;

        second.Anchor = AnchorStyles.Left;
        second.Width = 50;

        return inner;
    }

    /// <summary>
    /// A dialog's bottom bar: an optional leading button, the status text over the free width,
    /// then the OK and Cancel buttons.
    /// </summary>
    public static TableLayoutPanel CreateDialogBar(Control? leading, Control status, Button ok, Button cancel)
    {
        Control[] cells = leading is null ? [status, ok, cancel] : [leading, status, ok, cancel];
        var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 46, ColumnCount = cells.Length, Padding = new Padding(8, 6, 8, 6) };
        for (var i = 0; i < cells.Length; i++)
        {
            bar.ColumnStyles.Add(cells[i] == status ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));
            bar.Controls.Add(cells[i], i, 0);
        }
        return bar;
    }

    /// <summary>
    /// Keeps a grid's edits under Mono, where two things lose them. An EditOnEnter grid starts editing its first
    /// cell as soon as the first row is added, before the row's values are set, and writes back the value it
    /// started with when the edit ends: a value set in code on the cell in edit (the row's values, select all) is
    /// lost; there the cell in edit takes the value set in code. And the form's BindingContext is made the first
    /// time a combo cell opens for editing, and the grid's rebind ends that edit with an empty value; there the
    /// grid has its own from the start.
    /// </summary>
    public static void KeepGridEdits(DataGridView grid)
    {
        if (!IsMono) return;
        grid.BindingContext = new BindingContext();
        grid.CellValueChanged += (_, e) =>
        {
            if (!grid.IsCurrentCellInEditMode || grid.CurrentCell is not { } cell || cell.RowIndex != e.RowIndex || cell.ColumnIndex != e.ColumnIndex) return;
            if (cell is IDataGridViewEditingCell editing)
            {
                editing.EditingCellValueChanged = false;
                editing.PrepareEditingCellForEdit(false);
            }
            else grid.RefreshEdit();
        };
    }

    /// <summary>
    /// Two controls side by side: the first keeps its own width, the second stretches over
    /// the rest of the row.
    /// </summary>
    public static TableLayoutPanel CreatePairRow(Control first, Control second)
    {
        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            ColumnCount = 2,
            RowCount = 1
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        first.Dock = DockStyle.None;
        first.Anchor = AnchorStyles.Left;
        first.Margin = new Padding(0, 0, Gap, 0);
        if (first is Button)
            first.Height = ControlHeight;
        second.Dock = DockStyle.None;
        second.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        second.Margin = Padding.Empty;
        inner.Controls.Add(first, 0, 0);
        inner.Controls.Add(second, 1, 0);
        return inner;
    }

    /// <summary>
    /// Places a CheckBox behind an empty label column so it lines up with the fields of
    /// labelled rows in the same grid.
    /// </summary>
    public static TableLayoutPanel CreateCheckBoxRow(CheckBox check)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = CheckRowHeight,
            Margin = new Padding(0),
            ColumnCount = 2,
            RowCount = 1
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, LabelColWidth));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        check.AutoSize = true;
        check.Anchor = AnchorStyles.Left;
        check.Margin = new Padding(0, 2, 0, 2);
        row.Controls.Add(new Label { Margin = new Padding(0) }, 0, 0);
        row.Controls.Add(check, 1, 0);
        return row;
    }

    /// <summary>
    /// Hosts a single control in a top-docked panel of fixed height, the control filling it.
    /// A CheckBox gets an ellipsis for long text and shows its full text as a tooltip.
    /// </summary>
    public static Panel CreateHostPanel(Control selection, int height = RowHeight)
    {
        var row = new Panel
        {
            Dock = DockStyle.Top,
            Height = height,
            Margin = Padding.Empty
        };
        if (selection is CheckBox check)
        {
            check.AutoSize = false;
            check.AutoEllipsis = true;
            new ToolTip().SetToolTip(check, check.Text);
        }

        selection.Dock = DockStyle.Fill;
        selection.Margin = Padding.Empty;
        row.Controls.Add(selection);

        return row;
    }

    /// <summary>
    /// Lays out columns of rows side by side, each column taking the given percentage of the
    /// width. The table is as tall as its tallest column; rows are docked to the top of their
    /// column in declaration order.
    /// </summary>
    public static TableLayoutPanel CreateColumnsLayout(int[] widths, params Control[][] columns)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
            ColumnCount = columns.Length,
            RowCount = 1,
            Height = columns.Max(column => column.Sum(row => row.Height))
        };
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        for (var i = 0; i < columns.Length; i++)
        {
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, widths[i]));
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(i == 0 ? 0 : ColumnGap, 0, 0, 0)
            };
            // Top-docked children stack in reverse insertion order, so add them last to first.
            for (var r = columns[i].Length - 1; r >= 0; r--)
            {
                columns[i][r].Dock = DockStyle.Top;
                panel.Controls.Add(columns[i][r]);
            }

            table.Controls.Add(panel, i, 0);
        }

        return table;
    }

    /// <summary>
    /// A titled, self-sizing group box stacking the given rows from the top in declaration order.
    /// </summary>
    public static GroupBox CreateGroupBox(string title, params Control[] rows)
    {
        var group = new GroupBox
        {
            Text = title,
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(GroupPadding)
        };
        for (var i = rows.Length - 1; i >= 0; i--)
        {
            rows[i].Dock = DockStyle.Top;
            group.Controls.Add(rows[i]);
        }

        return group;
    }

    /// <summary>
    /// Shows a warning message box owned by the control's form, or by the control itself when
    /// it is not on a form.
    /// </summary>
    public static void ShowError(Control owner, string message)
    {
        IWin32Window? top = owner.FindForm();
        IWin32Window anchor = top ?? owner;
        MessageBox.Show(anchor, message, L.T(Resources.UiStrings.ErrorTitle()), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>The yes/no confirmation prompt for a bulk delete of named objects.</summary>
    public static Func<IReadOnlyList<string>, Task<bool>> CreateConfirmHandler(Control owner)
        => names =>
        {
            if (owner.IsDisposed || !owner.IsHandleCreated)
                return Task.FromResult(false);

            var text = L.T(Resources.UiStrings.DeleteConfirmationMessage(), string.Join(Environment.NewLine, names));
            return Task.FromResult((DialogResult)owner.Invoke(() => MessageBox.Show(owner, text, L.T(Resources.UiStrings.DeleteConfirmationTitle()), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)) == DialogResult.Yes);
        };
}
