using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using UiStrings = Resources.UiStrings;

namespace App.Buttons;

/// <summary>
/// Runtime GUI debugging: Ctrl+Alt+I toggles a mode in which hovering any
/// control shows an info bubble (name, type, Dock, Anchor, Margin, Padding,
/// parent chain) with an orange frame drawn around it.
/// The bubble is editable: OK applies the X/Y/W/H numeric fields to the
/// hovered control, Cancel reloads the fields from the control, and Copy puts
/// a summary on the clipboard.
///
/// Key map:
///   Ctrl+Alt+I -> toggle mode on/off
///   Escape     -> turn the mode off
/// </summary>
internal sealed class HoverInspector : IMessageFilter, IDisposable
{
    public static bool Enabled => true;

    /// <summary>
    /// The hotkey is checked against both key-down codes, so it is seen whether Windows reports it
    /// as a normal or a system key press.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_MOUSEMOVE = 0x0200;
    /// <summary>
    /// Limits the parent lines that Describe lists; deeper chains end with one summary line giving
    /// the remaining count.
    /// </summary>
    private const int MaxParentsShown = 6;

    /// <summary>
    /// Both overlay forms live as long as the inspector and are reused for every target rather than
    /// recreated.
    /// </summary>
    private readonly InfoBubble _bubble = new();
    private readonly HighlightFrame _highlight = new();
    private bool _active;
    /// <summary>
    /// The control last picked by HitTest and the one OK, Cancel and Copy act on; it is null while
    /// the mode is off or nothing was hit.
    /// </summary>
    private Control? _current;

    public HoverInspector()
    {
        _bubble.OkRequested += ApplyNumerics;
        _bubble.CancelRequested += ReadNumerics;
        _bubble.CopyRequested += OnCopy;
    }

    /// <summary>
    /// Returning true swallows the message, so only the hotkey itself is kept from the focused
    /// control; everything else passes through.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        switch (m.Msg)
        {
            case WM_KEYDOWN or WM_SYSKEYDOWN:
            {
                // WParam carries the virtual-key code, and masking with KeyCode strips any
                // modifier bits; the modifiers are read separately from Control.ModifierKeys.
                var key = (Keys)(int)m.WParam & Keys.KeyCode;
                var mods = Control.ModifierKeys;
                if (key == Keys.I && (mods & Keys.Control) != 0 && (mods & Keys.Alt) != 0)
                {
                    Active = !_active;
                    return true;
                }
                if (_active && key == Keys.Escape)
                {
                    Active = false;
                    return false; // let the app keep its own Escape behavior too
                }
                break;
            }
            case WM_MOUSEMOVE:
                // While the cursor is over the visible bubble the target is frozen, so moving onto
                // its fields and buttons does not retarget to whatever lies behind it.
                if (_active && !(_bubble.Visible && _bubble.Bounds.Contains(Cursor.Position)))
                    UpdateTarget();
                break;
        }
        return false;
    }

    private bool Active
    {
        get => _active;
        // Turning on hit-tests at once, so the bubble appears without waiting for a mouse move.
        // Turning off clears the current target, which makes the next activation see a change and
        // redraw instead of hitting the same-target early return.
        set
        {
            _active = value;
            if (value)
            {
                UpdateTarget();
            }
            else
            {
                _current = null;
                _bubble.Visible = false;
                _highlight.Visible = false;
            }
        }
    }

    private void UpdateTarget()
    {
        var target = HitTest(Cursor.Position);
        // Moving within the same control returns here, so the numeric fields keep any edits the
        // user has typed.
        if (ReferenceEquals(target, _current))
            return;

        _current = target;
        if (target is null)
        {
            _bubble.Visible = false;
            _highlight.Visible = false;
            return;
        }

        // The content must be set before PositionBubble, which measures the bubble's laid-out size
        // to decide where it fits.
        var (name, detail) = Describe(target);
        _highlight.FrameControl(target);
        _bubble.ShowContent(
            name,
            detail,
            new Rectangle(target.Location, target.Size),
            Warning(target));

        PositionBubble();
        if (!_bubble.Visible)
            _bubble.Show();
    }

    /// <summary>
    /// Collects the settings under which layout may undo a manual geometry edit: a non-None Dock,
    /// AutoSize, or a TableLayoutPanel or FlowLayoutPanel parent. A control docked Fill inside a
    /// FlowLayoutPanel gets two entries joined by the separator. A null result hides the warning
    /// label.
    /// </summary>
    private static string? Warning(Control c)
    {
        var traps = new List<string>();
        if (c.Dock != DockStyle.None)
            traps.Add($"{UiStrings.DockTrapPrefix()}{c.Dock}");
        if (c.AutoSize)
            traps.Add(UiStrings.AutoSizeTrap());
        if (c.Parent is TableLayoutPanel)
            traps.Add(UiStrings.TableLayoutTrap());
        else if (c.Parent is FlowLayoutPanel)
            traps.Add(UiStrings.FlowLayoutTrap());

        return traps.Count > 0
            ? UiStrings.RevertWarningPrefix() + string.Join(UiStrings.RevertWarningSeparator(), traps) + UiStrings.RevertWarningSuffix()
            : null;
    }

    private void OnCopy()
    {
        if (_current is null)
            return;

        // The description is rebuilt from the control, but the geometry comes from the bubble's
        // fields, so the copied text includes edits not yet applied.
        var (name, detail) = Describe(_current);
        try { Clipboard.SetText(BuildPlainText(name, detail, _bubble.GetGeometry())); }
        catch { /* clipboard busy, not worth a popup */ }

        _bubble.FlashCopyButton();
    }

    private void ApplyNumerics()
    {
        if (_current is null)
            return;

        // Width and height are kept at 1 or more here as well as by the fields' minimum of 1.
        var r = _bubble.GetGeometry();
        _current.Location = new Point(r.X, r.Y);
        _current.Size = new Size(Math.Max(1, r.Width), Math.Max(1, r.Height));
        _current.Refresh();
        // The parent is repainted too, so the area the control moved away from is redrawn.
        _current.Parent?.Refresh();

        // The frame is recomputed because the control's screen rectangle has just changed.
        _highlight.FrameControl(_current);
        _bubble.FlashOkButton();
    }

    private void ReadNumerics()
    {
        if (_current is null)
            return;

        // Discards any typed edits by reloading the control's real Location and Size; SetGeometry
        // clamps them to the fields' ranges.
        _bubble.SetGeometry(new Rectangle(_current.Location, _current.Size));
    }

    private static string BuildPlainText(string name, string detail, Rectangle r)
    {
        // The label for the geometry lines is the text after the last '.' in the name; for example
        // "a.b.c" gives "c". A name without a dot gets the UnknownType string.
        var typeName = name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : UiStrings.UnknownType();
        var sb = new StringBuilder();
        sb.Append(UiStrings.FullNameLabel()).AppendLine(name);
        sb.Append(typeName).Append(UiStrings.LocationLabel()).Append(r.X).Append(UiStrings.CoordinateSeparator()).Append(r.Y).Append(UiStrings.PixelUnit()).AppendLine();
        sb.Append(typeName).Append(UiStrings.SizeLabel()).Append(r.Width).Append(UiStrings.CoordinateSeparator()).Append(r.Height).Append(UiStrings.PixelUnit()).AppendLine();
        sb.AppendLine();
        sb.Append(detail);
        return sb.ToString();
    }

    /// <summary>
    /// Position the bubble at the cursor, flipping it to the left/above when it would
    /// hang off the working area of the screen the cursor is on.
    /// </summary>
    private void PositionBubble()
    {
        // Lay the bubble out now so that Width/Height below reflect the new content.
        _bubble.PerformLayout();

        // The cursor's own monitor is used, so the bubble stays on that screen in multi-monitor
        // setups.
        var cursor = Cursor.Position;
        var screenBounds = Screen.FromPoint(cursor).WorkingArea;

        // Flip to the opposite side when the natural side would clip the screen.
        var x = cursor.X + _bubble.Width <= screenBounds.Right ? cursor.X : cursor.X - _bubble.Width;
        // For example, with a working area spanning 0 to 1920, a 400-wide bubble and the cursor at
        // X 1700, 1700+400 exceeds 1920, so x becomes 1300.
        var y = cursor.Y + _bubble.Height <= screenBounds.Bottom ? cursor.Y : cursor.Y - _bubble.Height;
        // Math.Clamp throws when min exceeds max, so the upper bound is never allowed below the
        // left edge; a bubble wider than the screen is pinned to the left.
        var maxX = Math.Max(screenBounds.Left, screenBounds.Right - _bubble.Width);
        var maxY = Math.Max(screenBounds.Top, screenBounds.Bottom - _bubble.Height);
        _bubble.Location = new Point(Math.Clamp(x, screenBounds.Left, maxX), Math.Clamp(y, screenBounds.Top, maxY));
    }

    /// <summary>
    /// The deepest visible control under the given screen point, searched in the active
    /// form first and then in any other open form.
    /// </summary>
    private Control? HitTest(Point screen)
    {
        Form? host = null;
        // Application.OpenForms order is only the fallback when the active form does not contain
        // the point.
        var active = Form.ActiveForm; // the active form wins when windows overlap
        if (active is { Visible: true } && !IsOurs(active) && active.Bounds.Contains(screen))
            host = active;
        // Our own bubble and frame are excluded, so the overlays never become the inspected form.
        host ??= Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Visible && !IsOurs(f) && f.Bounds.Contains(screen));
        if (host is null)
            return null;

        Control? current = host;
        while (true)
        {
            // GetChildAtPoint returns only the immediate child, so the loop descends one level per
            // pass, converting the screen point into each container's client coordinates. Disabled
            // controls are still found; only invisible ones are skipped.
            var child = current.GetChildAtPoint(current.PointToClient(screen), GetChildAtPointSkip.Invisible);
            // Stopping when a control returns itself prevents an endless loop. With no child, the
            // container itself, possibly the form, is the result.
            if (child is null || ReferenceEquals(child, current) || IsOurs(child))
                break;
            current = child;
        }
        return current;
    }

    /// <summary>
    /// Checking TopLevelControl as well excludes the bubble's own buttons and numeric fields, not
    /// just the two forms.
    /// </summary>
    private bool IsOurs(Control c) =>
        ReferenceEquals(c, _bubble) || ReferenceEquals(c, _highlight)
        || ReferenceEquals(c.TopLevelControl, _bubble) || ReferenceEquals(c.TopLevelControl, _highlight);

    private static (string Name, string Detail) Describe(Control c)
    {
        // The hosting field is preferred as the title; when it comes back empty, the control's
        // Name is used, or the type name with the unnamed suffix if it has none.
        var varField = FindHostingField(c);
        var name = varField.Length > 0
            ? varField
            : (string.IsNullOrEmpty(c.Name) ? c.GetType().Name + UiStrings.UnnamedSuffix() : c.Name);

        var sb = new StringBuilder();
        sb.Append(c.GetType().Name);
        if (!string.IsNullOrEmpty(c.Name))
            sb.Append(UiStrings.NameLabel()).Append(c.Name);
        sb.AppendLine();
        // Both line-break forms are replaced so the quoted text stays on one line; text longer
        // than 44 characters is cut to 43 plus the truncation mark.
        if (!string.IsNullOrEmpty(c.Text))
            sb.Append('"').Append(Truncate(c.Text.Replace(UiStrings.WindowsNewLine(), UiStrings.LineJoiner()).Replace(UiStrings.LineFeed(), UiStrings.LineJoiner()), 44)).Append('"').
               AppendLine();

        sb.Append(UiStrings.DockLabel()).Append(c.Dock).Append(UiStrings.AnchorLabel()).Append(c.Anchor);
        // Margin and Padding appear only when they differ from Padding.Empty, keeping the common
        // case short.
        if (c.Margin != Padding.Empty)
            sb.Append(UiStrings.MarginLabel()).Append(Format(c.Margin));
        if (c.Padding != Padding.Empty)
            sb.Append(UiStrings.PaddingLabel()).Append(Format(c.Padding));
        sb.AppendLine();

        sb.Append(UiStrings.FullTypeLabel()).Append(c.GetType().FullName);

        var chain = new List<Control>();
        // The chain is nearest parent first, so chain[^1] is the outermost container, normally the
        // form.
        for (var p = c.Parent; p != null; p = p.Parent)
            chain.Add(p);

        if (chain.Count > 0)
        {
            sb.AppendLine().AppendLine().Append(UiStrings.ParentsHeader());
            // For example, with 8 parents the first 6 are listed, indented by 1 to 6 spaces,
            // followed by one line with the count 2 and the outermost parent's type name.
            var shown = Math.Min(chain.Count, MaxParentsShown);
            for (var i = 0; i < shown; i++)
                sb.AppendLine().Append(' ', i + 1).Append(UiStrings.ParentPrefix()).Append(Short(chain[i]));
            if (chain.Count > shown)
                sb.AppendLine().Append(' ', shown + 1).Append(UiStrings.AndLabel()).Append(chain.Count - shown).Append(UiStrings.MoreParentsLabel()).Append(chain[^1].GetType().Name);
        }

        return (name, sb.ToString());
    }

    /// <summary>
    /// Padding.All is -1 when the sides differ; Padding(3) prints "3", and Padding(1,2,3,4) prints
    /// the four sides in Left, Top, Right, Bottom order.
    /// </summary>
    private static string Format(Padding p) =>
        p.All >= 0
            ? p.All.ToString()
            : $"{p.Left}{UiStrings.PaddingSeparator()}{p.Top}{UiStrings.PaddingSeparator()}{p.Right}{UiStrings.PaddingSeparator()}{p.Bottom}";

    /// <summary>
    /// Find the field that holds this control, by walking up the parent chain and
    /// reflecting on each container's declared instance fields.
    /// </summary>
    private static string FindHostingField(Control c)
    {
        for (var owner = c.Parent; owner != null; owner = owner.Parent)
        {
            // The type walk stops at the framework base types, so only fields declared in
            // application classes are scanned. DeclaredOnly with BaseType stepping also reaches
            // private fields of application base classes, which GetFields would not return from
            // the derived type.
            for (var t = owner.GetType(); t != null && t != typeof(Control) && t != typeof(ContainerControl)
                 && t != typeof(Form) && t != typeof(UserControl); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(Control).IsAssignableFrom(f.FieldType))
                        continue;
                    object? v;
                    // Fields that cannot be read are skipped rather than ending the search.
                    try { v = f.GetValue(owner); } catch { continue; }
                    if (ReferenceEquals(v, c))
                        return owner.GetType().Name + UiStrings.FieldSeparator() + f.Name;
                }
            }
        }
        return UiStrings.NoHostingField();
    }

    private static string Short(Control c)
    {
        if (c is null)
            return UiStrings.NullControl();
        var s = c.GetType().Name;
        if (!string.IsNullOrEmpty(c.Name))
            s += UiStrings.ShortNameLabel() + c.Name;
        // A caption is added only for TabPage and GroupBox, cut to 24 characters.
        string? Text = c is TabPage or GroupBox
            ? string.IsNullOrEmpty(c.Text) ? null : c.Text
            : null;

        if (Text != null)
            s += UiStrings.TextOpenQuote() + Truncate(Text, 24) + UiStrings.TextCloseQuote();
        return s;
    }

    /// <summary>
    /// Requires max of at least 1; a longer string keeps max-1 characters plus the mark, so the
    /// result is max characters when the mark is one character.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..(max - 1)] + UiStrings.TruncationMark() : s;

    public void Dispose()
    {
        // The event handlers hang on the bubble, so disposing it also drops those references.
        _bubble.Dispose();
        _highlight.Dispose();
    }

    /// <summary>
    /// Floating bubble with the description of the hovered control, its editable
    /// X/Y/W/H fields and the OK / Cancel / Copy buttons.
    /// </summary>
    private sealed class InfoBubble : Form
    {
        /// <summary>
        /// Used as MaximumSize width with height 0, which leaves height unlimited, so long text
        /// wraps instead of widening the bubble.
        /// </summary>
        private const int MaxWidth = 560;
        // Fixed light-on-dark colors, independent of the system theme.
        private static readonly Color BodyBg = Color.FromArgb(28, 28, 32);
        private static readonly Color TitleBg = Color.FromArgb(58, 44, 10);
        private static readonly Color GeoBg = Color.FromArgb(16, 40, 54);
        private static readonly Color Accent = Color.FromArgb(255, 179, 71);
        private static readonly Color GeoAccent = Color.FromArgb(120, 210, 255);

        /// <summary>
        /// Raised from the button clicks; HoverInspector subscribes to all three in its
        /// constructor.
        /// </summary>
        public event Action? OkRequested, CancelRequested, CopyRequested;

        private readonly Label _title, _warn;
        private readonly NumericUpDown _numX, _numY, _numW, _numH;
        private readonly FlowLayoutPanel _geo;
        private readonly Label _body;
        private readonly Button _btnOk, _btnCancel, _btnCopy;
        private readonly FlowLayoutPanel _buttons, _stack;

        public InfoBubble()
        {
            _title = new Label
            {
                AutoSize = true, MaximumSize = new Size(MaxWidth, 0),
                ForeColor = Accent, BackColor = TitleBg,
                Font = new Font(UiStrings.UiFontFamily(), 10.5f, FontStyle.Bold),
                Padding = new Padding(8, 6, 8, 6), Margin = Padding.Empty,
            };
            _warn = new Label
            {
                AutoSize = true, MaximumSize = new Size(MaxWidth, 0),
                ForeColor = Color.White, BackColor = Color.FromArgb(120, 40, 20),
                Font = new Font(UiStrings.UiFontFamily(), 8.0f),
                Padding = new Padding(8, 4, 8, 4), Margin = Padding.Empty, Visible = false,
            };

            // X and Y accept negative positions, while width and height start at 1; all four share
            // the maximum of 100000.
            _numX = Num(-100000); _numY = Num(-100000); _numW = Num(1); _numH = Num(1);
            _body = new Label
            {
                AutoSize = true, MaximumSize = new Size(MaxWidth, 0),
                ForeColor = Color.Khaki, BackColor = BodyBg,
                Font = new Font(UiStrings.MonoFontFamily(), 8.5f),
                Padding = new Padding(8, 6, 8, 6), Margin = Padding.Empty,
            };

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            this.BackColor = BodyBg;
            // GrowAndShrink lets the form track the stack's size both ways as content changes.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Must run after the numeric fields are created, because it adds them to the row.
            _geo = BuildGeoRow();

            _btnOk = new Button
            {
                Text = UiStrings.OkButtonText(), AutoSize = true, FlatStyle = FlatStyle.Flat,
                ForeColor = Color.Black, BackColor = Color.FromArgb(140, 210, 140),
                Margin = new Padding(8, 6, 4, 8), Cursor = Cursors.Hand,
            };
            _btnCancel = new Button
            {
                Text = UiStrings.CancelButtonText(), AutoSize = true, FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White, BackColor = Color.FromArgb(190, 90, 90),
                Margin = new Padding(4, 6, 4, 8), Cursor = Cursors.Hand,
            };
            _btnCopy = new Button
            {
                Text = UiStrings.CopyButtonText(), AutoSize = true, FlatStyle = FlatStyle.Flat,
                ForeColor = Color.Black, BackColor = Accent,
                Margin = new Padding(4, 6, 8, 8), Cursor = Cursors.Hand,
            };
            // Flat buttons draw a border by default — remove it.
            foreach (var b in new[] { _btnOk, _btnCancel, _btnCopy })
                b.FlatAppearance.BorderSize = 0;
            _btnOk.Click += (_, _) => OkRequested?.Invoke();
            _btnCancel.Click += (_, _) => CancelRequested?.Invoke();
            _btnCopy.Click += (_, _) => CopyRequested?.Invoke();
            _buttons = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = BodyBg, Margin = Padding.Empty,
            };
            _buttons.Controls.Add(_btnOk);
            _buttons.Controls.Add(_btnCancel);
            _buttons.Controls.Add(_btnCopy);
            // TopDown with WrapContents off keeps the sections in one column in the order added
            // below.
            _stack = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = Padding.Empty, BackColor = BodyBg,
            };
            _stack.Controls.Add(_title);
            _stack.Controls.Add(_warn);
            _stack.Controls.Add(_geo);        // numeric fields live on their own GeoBg bar
            _stack.Controls.Add(_body);
            _stack.Controls.Add(_buttons);
            Controls.Add(_stack);
        }

        private FlowLayoutPanel BuildGeoRow()
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = GeoBg, Padding = new Padding(8, 6, 8, 6), Margin = Padding.Empty,
            };
            LabeledNum(UiStrings.XLabel(), _numX);
            LabeledNum(UiStrings.YLabel(), _numY);
            LabeledNum(UiStrings.WidthLabel(), _numW);
            LabeledNum(UiStrings.HeightLabel(), _numH);
            return row;

            // Captures row, so each call appends a caption and its field to the same strip.
            void LabeledNum(string lbl, NumericUpDown n)
            {
                row.Controls.Add(new Label
                {
                    Text = lbl, AutoSize = true, ForeColor = GeoAccent,
                    Font = new Font(UiStrings.UiFontFamily(), 8.5f),
                    Margin = new Padding(0, 6, 3, 0),
                });
                row.Controls.Add(n);
            }
        }

        private static NumericUpDown Num(decimal min = -100000) => new()
        {
            Minimum = min, Maximum = 100000, DecimalPlaces = 0, Width = 64,
            TextAlign = HorizontalAlignment.Right,
            Margin = new Padding(0, 3, 10, 3),
        };

        // A debug aid should not take activation away from the inspected window.
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // A tool window stays out of the taskbar and the Alt+Tab list.
                cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW
                return cp;
            }
        }

        /// <summary>
        /// With DecimalPlaces 0 the values are whole numbers, so the casts to int lose nothing.
        /// </summary>
        public Rectangle GetGeometry() => new Rectangle((int)_numX.Value, (int)_numY.Value, (int)_numW.Value, (int)_numH.Value);

        public void SetGeometry(Rectangle r)
        {
            // NumericUpDown.Value throws when set outside Minimum..Maximum, so each value is
            // clamped first; for example, a width of 0 becomes 1 and an X of -200000 becomes
            // -100000.
            _numX.Value = Math.Clamp(r.X, _numX.Minimum, _numX.Maximum);
            _numY.Value = Math.Clamp(r.Y, _numY.Minimum, _numY.Maximum);
            _numW.Value = Math.Clamp(r.Width, _numW.Minimum, _numW.Maximum);
            _numH.Value = Math.Clamp(r.Height, _numH.Minimum, _numH.Maximum);
        }

        public void ShowContent(string name, string detail, Rectangle r, string? warning)
        {
            _title.Text = name;
            _body.Text = detail;
            SetGeometry(r);
            // The warning label is shown only when Warning found something, and the stack closes
            // the gap when it is hidden.
            _warn.Visible = warning != null;
            if (warning != null)
                _warn.Text = warning;
            // Resets both buttons to their normal labels, so a new target does not show a leftover
            // confirmation text.
            _btnOk.Text = UiStrings.OkButtonText();
            _btnCopy.Text = UiStrings.CopyButtonText();
        }

        public void FlashOkButton() => FlashButton(_btnOk, UiStrings.OkButtonText(), UiStrings.OkFlashText());

        public void FlashCopyButton() => FlashButton(_btnCopy, UiStrings.CopyButtonText(), UiStrings.CopyFlashText());

        /// <summary>Flash a button's label between a confirmation and its normal text.</summary>
        private static void FlashButton(Button b, string original, string flash)
        {
            b.Text = flash;
            // Each flash gets its own timer, which restores the label after 1.2 seconds and
            // disposes itself on its first tick.
            var t = new System.Windows.Forms.Timer { Interval = 1200 };
            t.Tick += (_, _) => { b.Text = original; t.Stop(); t.Dispose(); };
            t.Start();
        }
    }

    /// <summary>
    /// Topmost, click-through frame drawn around the control being inspected,
    /// slightly larger than its rectangle; updated in place on every hover.
    /// </summary>
    private sealed class HighlightFrame : Form
    {
        /// <summary>
        /// Painted as the background and set as TransparencyKey, so every pixel except the drawn
        /// rectangle is see-through.
        /// </summary>
        private static readonly Color Key = Color.Magenta; // transparent region key

        public HighlightFrame()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Key;
            TransparencyKey = Key;
        }

        // A display-only overlay must not activate or take focus from the target app.
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // The transparent and layered styles let mouse input pass through the frame to the
                // control beneath, so hovering and clicking keep working.
                cp.ExStyle |= 0x80 | 0x20 | 0x80000 | 0x08000000; // WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using var p = new Pen(Color.OrangeRed, 2);
            // A 2-pixel pen drawn from (1,1) at Width-3 by Height-3 keeps the stroke inside the
            // form; a 104 by 54 frame draws from 1 to 102 across and 1 to 52 down.
            e.Graphics.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
        }

        public void FrameControl(Control c)
        {
            // Only the client area is framed, converted to screen coordinates because the frame is
            // a top-level form.
            var r = c.RectangleToScreen(c.ClientRectangle);
            // Growing by 2 on every side makes the frame 4 pixels larger each way, so the stroke
            // sits just outside the control's client area.
            r.Inflate(2, 2);
            Bounds = r;
            if (!Visible)
                Show();
            // The frame is repainted after being moved or resized to the new target.
            Invalidate();
        }
    }
}
