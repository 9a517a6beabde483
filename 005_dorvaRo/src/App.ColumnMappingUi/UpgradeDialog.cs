/*
 * Builds a borderless modal dialog with two choice cards that behave like a radio pair, and
 * reports the pick through CreateDemo; OK, Enter or double-clicking a card ends it with OK, while
 * the × button or Escape ends it with Cancel. The form draws its own one-pixel border and is moved
 * by dragging its header. A static helper checks license capabilities using services from the
 * application's provider. When a capability is missing, it recursively disables input controls on
 * a form and adds a clickable note that opens the pricing page.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using DorvaRo.Application.Services;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using Microsoft.Extensions.DependencyInjection;
using App.Buttons;

namespace App.ColumnMappingUi;

/// <summary>
/// Purchase dialog offering to create a demo or to continue without one.
/// </summary>
internal sealed class UpgradeDialog : Form
{
    private readonly ChoiceCard _create;
    private readonly ChoiceCard _skip;
    /// <summary>
    /// Reads the create card directly, so it defaults to true because that card starts checked, and
    /// the cards' handlers keep at most one of the two checked.
    /// </summary>
    public bool CreateDemo => _create.Checked;

    public UpgradeDialog()
    {
        Text = L.T("PurchaseDemoTitle");
        ClientSize = new Size(UiBuilders.IsMono ? 950 : 900, 560); // Mono's stand-in for Segoe UI is wider
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.None;
        // With FormBorderStyle.None there is no system frame, so the Paint handler draws a border
        // at the outer pixel, and this one-pixel padding keeps docked children from covering it.
        Padding = new Padding(1);
        Paint += (_, e) =>
        {
            using Pen border = new(Color.FromArgb(150, 160, 175));
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        };
        ShowInTaskbar = false;
        Font = new Font(L.UiFont, 9.5f);
        FormIconHelper.ApplyFormIcon(this);

        Label title = new()
        {
            Text = L.T("PurchaseDemoHeading"),
            Dock = DockStyle.Top,
            Height = 38,
            Font = new Font(L.UiFont, 14f, FontStyle.Bold),
            ForeColor = DarkModeTheme.ThemeColor(UiBuilders.BrandNavy, false),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        Label body = new()
        {
            Text = L.T("PurchaseDemoBody"),
            Dock = DockStyle.Top,
            Height = 46,
            Padding = new Padding(2, 0, 0, 0),
        };
        _create = new ChoiceCard(L.T("PurchaseDemoChoice"),
            L.T("PurchaseDemoChoiceHint"), CardIcons.Get(5))
        {
            Name = "dorvaroPurchaseCreateDemo", Checked = true,
        };
        _skip = new ChoiceCard(L.T("ContinueWithoutDemo"),
            L.T("ContinueWithoutDemoHint"), CardIcons.Get(0))
        {
            Name = "dorvaroPurchaseContinue",
        };
        TableLayoutPanel options = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(0, 4, 0, 0),
        };
        options.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        options.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        options.Controls.Add(_create, 0, 0);
        options.Controls.Add(_skip, 0, 1);
        Label upsell = new()
        {
            Text = L.T("PurchaseDemoContent"),
            Dock = DockStyle.Bottom,
            Height = 30,
            ForeColor = Color.Gray,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
        };
        // WinForms docks the most recently added control first, so title claims the top edge
        // before body, and options, added first, fills what is left between body and upsell.
        Panel center = new() { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 0, 0) };
        center.Controls.Add(options);
        center.Controls.Add(upsell);
        center.Controls.Add(body);
        center.Controls.Add(title);
        Button ok = ActionButton.Primary2(L.T("PurchaseDemoAriaLabel"));
        ok.DialogResult = DialogResult.OK;
        FlowLayoutPanel bottom = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 62,
            Padding = new Padding(0, 12, 0, 0),
            WrapContents = false,
        };
        bottom.Controls.Add(ok);
        AcceptButton = ok;

        Panel divider = new()
        {
            Dock = DockStyle.Bottom,
            Height = 1,
            BackColor = DarkModeTheme.ThemeColor(Color.FromArgb(215, 220, 228), false),
        };
        // The same docking rule applies here: bottom, added last, takes the bottom edge first,
        // which places the divider directly above the buttons, and center fills the remainder.
        Panel pageHost = new() { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 10, 8) };
        pageHost.Controls.Add(center);
        pageHost.Controls.Add(SyncWizardForm.BuildTaglinePanel());
        pageHost.Controls.Add(divider);
        pageHost.Controls.Add(bottom);
        Controls.Add(pageHost);

        ToolStripButton close = new("×")
        {
            Alignment = ToolStripItemAlignment.Right,
            ToolTipText = L.T("CloseWindow"),
            Font = new Font(L.UiFont, 11f),
            AccessibleName = L.T("CloseWindow")
        };
        close.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        ToolStrip chrome = new() { GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System, BackColor = BackColor };
        chrome.Items.Add(close);
        TableLayoutPanel header = UiBuilders.CreateSectionHeader(Text, chrome);
        Controls.Add(header);
        // Holds the mouse position inside the pressed control; each move shifts the form by the
        // difference, e.g. press at (40,10), move to (45,12) moves the form by (5,2), and since
        // the control moves with the form the offset stays valid.
        Point grab = Point.Empty;
        void HookDrag(Control c)
        {
            c.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { grab = e.Location; } };
            c.MouseMove += (_, e) => { if (e.Button == MouseButtons.Left) { Location = new Point(Location.X + e.X - grab.X, Location.Y + e.Y - grab.Y); } };
        }
        HookDrag(header);
        // The chrome strip is hooked separately below, so skipping it here keeps it from getting
        // two sets of drag handlers if it sits among the header's children.
        foreach (Control x in header.Controls) { if (!ReferenceEquals(x, chrome)) { HookDrag(x); } }
        HookDrag(chrome);

        (ChoiceCard, ChoiceCard)[] pairs = [(_create, _skip), (_skip, _create)];
        // Each card is paired with the other in both directions, so checking either one unchecks
        // its partner, and Up or Down on one card checks and focuses the only other card.
        foreach ((ChoiceCard card, ChoiceCard other) in pairs)
        {
            card.AddCheckedHandler((_, _) =>
            {
                if (card.Checked) { other.Checked = false; }
            });
            // Setting DialogResult on a modal form closes it, so a double-click both selects the
            // card and confirms.
            card.DoubleClick += (_, _) => { card.Checked = true; DialogResult = DialogResult.OK; };
            card.KeyDown += (_, e) =>
            {
                if (e.KeyCode is Keys.Up or Keys.Down)
                {
                    other.Checked = true;
                    other.Focus();
                    e.Handled = true;
                }
            };
        }

        // No CancelButton is set, so Escape is handled here; KeyPreview lets the form see the key
        // before the focused card does.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        // Puts focus on the card that starts checked, so arrow keys work right away.
        Shown += (_, _) => _create.Focus();
    }
}

internal static class LicenseHelper
{
    /// <summary>
    /// Tag value that marks toolstrip items and buttons DisableEditing leaves enabled.
    /// </summary>
    public const string ViewTag = "edition-view";
    public const string EditionsUrl = "https://editions.example/pricing";

    /// <summary>True when the active license grants `capability`.</summary>
    public static bool IsAllowed(Capability capability)
        => Program.Services?.GetService<DorvaRo.Domain.Interfaces.ILicenseService>()
            ?.Current.Allows(capability) == true;

    /// <summary>Refreshes the license (waiting at most 10 seconds) and then checks
    /// `capability`. False when no license service is available.</summary>
    public static bool IsAllowedAfterRefresh(System.IServiceProvider provider, Capability capability)
    {
        DorvaRo.Domain.Interfaces.ILicenseService? service
            = provider.GetService<DorvaRo.Domain.Interfaces.ILicenseService>();
        if (service is null) { return false; }
        // Wait with a timeout returns false rather than throwing when time runs out, and refresh
        // failures are swallowed, so after a timeout or error the check below uses whatever
        // license Current still holds; the caller's thread blocks meanwhile.
        try { service.RefreshAsync().Wait(TimeSpan.FromSeconds(10)); }
        catch { }
        return service.Current.Allows(capability);
    }

    /// <summary>Localized explanation shown in the upsell placeholder.</summary>
    public static string GetUpgradeText(Capability capability) => ExportRules.NeedsText(capability);

    /// <summary>The license gate, when services are available.</summary>
    public static DorvaRo.Domain.Interfaces.ILicenseGate? Gate
        => Program.Services?.GetService<DorvaRo.Domain.Interfaces.ILicenseGate>();

    /// <summary>Non-entitled render: inputs disabled, text read-only, and a
    /// clickable upgrade note that opens the pricing page.</summary>
    public static void ApplyLicenseGate(Form owner, Capability capability)
    {
        // Entitled forms are left untouched; nothing is disabled and no note is added.
        if (IsAllowed(capability)) { return; }
        // The cancel button is kept enabled so the user can still dismiss the form; if
        // CancelButton is not a Control, the cast yields null and nothing is spared on that basis.
        DisableEditing(owner.Controls, owner.CancelButton as Control);
        Label note = new()
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 28,
            Text = GetUpgradeText(capability),
            ForeColor = Color.FromArgb(0x9C, 0x60, 0x00),
            Padding = new Padding(12, 6, 12, 0),
            Name = "edition-upsell",
            Cursor = Cursors.Hand
        };
        note.Click += (_, _) => OpenPricingPage();
        owner.Controls.Add(note);
        // Add placed the note last, and the last control docks first; moving it one slot earlier
        // lets the previously last control keep the top edge and puts the note just below it.
        owner.Controls.SetChildIndex(note, owner.Controls.Count - 2);
    }

    /// <summary>Opens the edition comparison page.</summary>
    public static void OpenPricingPage()
    {
        // UseShellExecute makes the shell open the URL with its default handler instead of trying
        // to run it as an executable; only Win32Exception is caught, so other failures still
        // propagate.
        try { Process.Start(new ProcessStartInfo(EditionsUrl) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { /* no default browser */ }
    }

    /// <summary>
    /// Walks the control tree depth-first; a ToolStrip itself stays enabled, and only its untagged
    /// items are disabled.
    /// </summary>
    private static void DisableEditing(Control.ControlCollection controls, Control? keep)
    {
        foreach (Control control in controls)
        {
            switch (control)
            {
                case ToolStrip strip:
                    foreach (ToolStripItem item in strip.Items)
                    {
                        if (!Equals(item.Tag, ViewTag)) { item.Enabled = false; }
                    }
                    break;
                // A button that is the kept control or carries the view tag fails this guard,
                // matches no case and stays enabled; matching buttons share the disable body with
                // the three cases below.
                case ButtonBase button when !ReferenceEquals(button, keep) && !Equals(button.Tag, ViewTag):
                case ComboBox:
                case NumericUpDown:
                case DateTimePicker:
                    control.Enabled = false;
                    break;
                // Text boxes become read-only instead of disabled, so their contents can still be
                // selected and scrolled.
                case TextBoxBase text:
                    text.ReadOnly = true;
                    break;
            }
            // Recursion runs for every container, including ones just disabled, so nested controls
            // get the same treatment.
            if (control.HasChildren) { DisableEditing(control.Controls, keep); }
        }
    }
}
