using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Buttons;

/// <summary>
/// Experimental, OFF-by-default dark colors. Unless dark mode is selected the
/// app renders exactly as before.
/// </summary>
internal static class DarkModeTheme
{
    public const string Dark = "dark";

    public static bool IsDark { get; private set; }

    /// <summary>Selects the color mode once, before any form is created.</summary>
    public static void ApplyMode(string mode)
    {
        IsDark = IsDarkModeName(mode); // no system colour mode on .NET Framework: ThemeColor does the work
    }

    /// <summary>Whether the given mode name selects dark mode.</summary>
    public static bool IsDarkModeName(string mode)
    {
        return string.Equals(mode, Resources.UiStrings.ri(), StringComparison.OrdinalIgnoreCase);
    }

    private const float MinTextLightness = .66f;

    /// <summary>
    /// Single mapping for every color: near-black ↔ near-white, hue preserved.
    /// Colors that already suit a dark surface are kept: dark colors used as
    /// <paramref name="background" />, bright ones used as fore color. Inverted
    /// fore colors that would stay dim ride up to a legible lightness floor.
    /// Unset (empty / fully transparent) and system colors are left as they are.
    /// </summary>
    public static Color ThemeColor(Color color, bool background = false)
    {
        if(!IsDark || color.IsEmpty || color.IsSystemColor || color.A == 0)
        {
            return color;
        }
        float brightness = color.GetBrightness();
        if(background ? brightness < .4f : brightness > .6f)
        {
            return color;
        }
        Color inverted = InvertLightness(color);
        return background || inverted.GetBrightness() >= MinTextLightness ? inverted : FromHsl(inverted.A, inverted.GetHue() / 360.0, inverted.GetSaturation(), .66f);
    }

    internal static Color InvertLightness(Color color)
    {
        double hue = color.GetHue() / 360.0;
        double saturation = color.GetSaturation();
        double lightness = .11 + ((1f - color.GetBrightness()) * .8); // near-black ↔ near-white with a floor
        return FromHsl(color.A, hue, saturation, lightness);
    }

    /// <summary>Adapts the form's controls once loaded and makes the title bar dark too, not just the client area.</summary>
    public static void ApplyToForm(Form form)
    {
        if(!IsDark)
        {
            return;
        }
        form.Load += (_, _) => ApplyToControl(form);
        form.HandleCreated += (_, _) =>
        {
            int enabled = 1;
            try { DwmSetWindowAttribute(form.Handle, DwmUseImmersiveDarkMode, ref enabled, 4); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { } // no dwmapi (Mono)
        };
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hwnd, string subAppName, string subIdList);

    private const int DwmUseImmersiveDarkMode = 20;

    private static readonly ConditionalWeakTable<Control, object> Attached = new();
    [ThreadStatic] private static bool _applying; // Prevents a BackColor⇄ForeColor bounce.

    private static readonly Color DarkHeaderBack = Color.FromArgb(52, 52, 56);
    private static readonly Color LinkLight = Color.FromArgb(120, 180, 255);

    private sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            ToolStripItemTextRenderEventArgs args = e;
            args.TextColor = e.Item is ToolStripLabel label && label.IsLink ? LinkLight : e.Item.ForeColor.IsSystemColor ? Color.Gainsboro : ThemeColor(e.Item.ForeColor, false); // adapted, not blindly inverted
            base.OnRenderItemText(e);
        }
    }

    /// <summary>
    /// Adapts every control of an already-built control tree and keeps newly
    /// added controls covered from then on.
    /// </summary>
    private static void ApplyToControl(Control root)
    {
        // Two-phase: collect while nothing mutates (enumerating the Controls
        // collection while handlers add/remove items would throw), then adapt.
        List<(Control, bool, bool)> own = [];
        Collect(root, own);
        _applying = true;
        try
        {
            foreach((Control, bool, bool) entry in own)
            {
                (Control control, bool ownBack, bool ownFore) = entry;
                if(ownBack)
                {
                    control.BackColor = ThemeColor(control.BackColor, true);
                }
                if(ownFore)
                {
                    control.ForeColor = ThemeColor(control.ForeColor, false);
                }
            }
        }
        finally
        {
            _applying = false;
        }
    }

    private static void Collect(Control control, List<(Control, bool, bool)> own)
    {
        if(Attached.TryGetValue(control, out _))
        {
            return;
        }
        Attached.Add(control, true);
        bool ownBack = HasOwnValue(control, Resources.UiStrings.sW());
        bool ownFore = HasOwnValue(control, Resources.UiStrings.sw()); // own value only — never the inherited parent default
        if(ownBack || ownFore)
        {
            own.Add((control, ownBack, ownFore));
        }
        if(control is DataGridView grid)
        {
            ApplyToGrid(grid);
        }
        if(control is LinkLabel link)
        {
            link.ActiveLinkColor = link.VisitedLinkColor = link.LinkColor = LinkLight;
        }
        if(control is ComboBox box && box.DropDownStyle == ComboBoxStyle.DropDownList)
        {
            ApplyToComboBox(box);
        }
        if(control is StatusStrip strip)
        {
            strip.Renderer = new DarkToolStripRenderer();
        }
        if(control is ListView list && list.GridLines)
        {
            list.GridLines = false;
        }
        control.BackColorChanged += OnColorChanged;
        control.ForeColorChanged += OnColorChanged;
        control.ControlAdded += (_, args) =>
        {
            if(args.Control is {} added)
            {
                ApplyToControl(added);
            }
        };
        foreach(Control child in control.Controls)
        {
            Collect(child, own);
        }
    }

    private static void OnColorChanged(object sender, EventArgs args)
    {
        if(_applying || sender is not Control control)
        {
            return;
        }
        _applying = true; // Our own write re-raises the changed event below.
        try
        {
            if(HasOwnValue(control, Resources.UiStrings.sW()))
            {
                control.BackColor = ThemeColor(control.BackColor, true);
            }
            if(HasOwnValue(control, Resources.UiStrings.sw()))
            {
                control.ForeColor = ThemeColor(control.ForeColor, false);
            }
        }
        finally
        {
            _applying = false;
        }
    }

    // Reads the OWN value, never the inherited parent one.
    private static bool HasOwnValue(Control control, string property)
    {
        return TypeDescriptor.GetProperties(control)[property]?.ShouldSerializeValue(control) == true; // fail closed on a missing/changed property name
    }

    internal static double HueToRgb(double p, double q, double t) // HSL→RGB
    {
        if(t < 0)
        {
            t++;
        }
        if(t > 1)
        {
            t--;
        }
        if(t < 1 / 6.0)
        {
            return p + ((q - p) * 6 * t);
        }
        if(t < .5)
        {
            return q;
        }
        return t < 2 / 3.0 ? p + ((q - p) * ((2 / 3.0) - t) * 6) : p;
    }

    private static Color FromHsl(int alpha, double hue, double saturation, double lightness)
    {
        double red = lightness;
        double green = lightness;
        double blue = lightness;
        if(saturation > 0)
        {
            double q = lightness < .5 ? lightness * (1 + saturation) : lightness + saturation - (lightness * saturation);
            double p = (2 * lightness) - q;
            red = HueToRgb(p, q, hue + (1 / 3.0));
            green = HueToRgb(p, q, hue);
            blue = HueToRgb(p, q, hue - (1 / 3.0));
        }
        return Color.FromArgb(alpha, ToByte(red), ToByte(green), ToByte(blue));
    }

    internal static int ToByte(double value)
    {
        return (int)Math.Round(Math.Clamp(value, 0, 1) * 255.0);
    }

    private static void ApplyToGrid(DataGridView grid)
    {
        grid.BackgroundColor = ThemeColor(grid.BackgroundColor, true);
        grid.GridColor = ThemeColor(grid.GridColor, true);
        foreach(DataGridViewCellStyle style in new[] { grid.DefaultCellStyle, grid.AlternatingRowsDefaultCellStyle, grid.ColumnHeadersDefaultCellStyle, grid.RowHeadersDefaultCellStyle, grid.RowsDefaultCellStyle })
        {
            style.BackColor = ThemeColor(style.BackColor, true);
            style.ForeColor = ThemeColor(style.ForeColor, false);
            style.SelectionBackColor = ThemeColor(style.SelectionBackColor, true);
            style.SelectionForeColor = ThemeColor(style.SelectionForeColor, false);
        }
        if(grid.DefaultCellStyle.SelectionForeColor.IsEmpty || grid.DefaultCellStyle.SelectionForeColor.IsSystemColor)
        {
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
        }
        grid.EnableHeadersVisualStyles = false; // Themed headers paint their own white chrome.
        foreach(DataGridViewCellStyle header in new[] { grid.ColumnHeadersDefaultCellStyle, grid.RowHeadersDefaultCellStyle })
        {
            if(header.BackColor.IsEmpty || header.BackColor.IsSystemColor)
            {
                header.BackColor = DarkHeaderBack;
            }
            if(header.ForeColor.IsEmpty || header.ForeColor.IsSystemColor)
            {
                header.ForeColor = Color.Gainsboro;
            }
            header.SelectionBackColor = header.BackColor;
            header.SelectionForeColor = header.ForeColor;
        }
        grid.CellFormatting += (_, args) =>
        {
            DataGridViewCellStyle cellStyle = args.CellStyle;
            if(cellStyle is null)
            {
                return;
            }
            cellStyle.BackColor = ThemeColor(cellStyle.BackColor, true);
            cellStyle.ForeColor = ThemeColor(cellStyle.ForeColor, false);
        };
    }

    private static void ApplyToComboBox(ComboBox box)
    {
        void ApplyTheme()
        {
            if(box.IsHandleCreated) // Reading Handle would create the native window; wait until one exists.
            {
                try { SetWindowTheme(box.Handle, Resources.UiStrings.aeD(), null); }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { } // no uxtheme (Mono)
            }
        }
        box.HandleCreated += (_, _) => ApplyTheme();
        box.SelectedIndexChanged += (_, _) => ApplyTheme();
        ApplyTheme();
    }
}
