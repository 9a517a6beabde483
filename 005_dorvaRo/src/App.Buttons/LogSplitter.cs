using DorvaRo.Infrastructure.Services;

namespace App.Buttons;

/// <summary>
/// Puts a body above a log in a horizontal split. The log's height is remembered per view (or shared), and
/// the body's panel can be fitted to the body's measured content height so no empty space sits between the parts.
/// </summary>
internal static class LogSplitter
{
    private const int DefaultLogHeight = 260;
    private const int MinLogHeight = 150;
    private const int MinBodyHeight = 110;

    /// <param name="key">Setting key of a per-view log height; empty keeps the one shared default.</param>
    /// <param name="fitBody">The body's panel is sized to the body's content height instead of the saved log height alone.</param>
    /// <param name="tight">The split keeps exactly the body's height -- no leftover space when the log is short.</param>
    public static SplitContainer CreateLogSplitter(Control body, Control log, IAppSettings settings, string key = "",
        bool fitBody = false, bool tight = false)
    {
        body.Dock = DockStyle.Fill;
        log.Dock = DockStyle.Fill;
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.None,
            SplitterWidth = 6,
        };
        split.Panel1.Controls.Add(body);
        split.Panel2.Controls.Add(log);

        var wanted = key.Length > 0 && settings.Current.PanelLogHeights.TryGetValue(key, out var perView) && perView > 0
            ? perView
            : settings.Current.PanelLogHeight;
        // A saved height below the minimum, including an unset 0, falls back to the default: 120
        // becomes 260.
        wanted = wanted >= MinLogHeight ? wanted : DefaultLogHeight;

        var ready = false;
        var fitting = false;

        void TryFit()
        {
            if (!fitBody || !ready || fitting || !body.Visible) return;
            // This is the room the body may take while the log keeps its minimum: a 600-high split
            // gives 600 - 6 - 150 = 444.
            var usable = split.Height - split.SplitterWidth - MinLogHeight;
            if (usable < MinBodyHeight) return;
            var want = Math.Min(MeasureContentHeight(body) + 4, usable);
            // Without tight the split only grows to fit the body.
            if (tight ? split.SplitterDistance == want : split.SplitterDistance >= want) return;

            // Guards against re-entry while the distance changes.
            fitting = true;
            try
            {
                split.SplitterDistance = want;
            }
            catch
            {
                // Ignored: keep the current distance.
            }
            finally
            {
                fitting = false;
            }
        }

        // The initial distance is set on the first layout pass that gives the split a usable height;
        // only after that does fitting and saving start.
        void Arranged(object? sender, LayoutEventArgs e)
        {
            var available = split.Height - split.SplitterWidth;
            // Passes too small for both minimums (110 + 150 = 260) are skipped, and the handler
            // stays attached until one reaches 280.
            if (available < 280) return;
            split.Panel1MinSize = MinBodyHeight;
            split.Panel2MinSize = MinLogHeight;
            // The log gets its wanted height where both minimums allow: available 700 and wanted
            // 260 give 440, clamped to 110..550.
            var distance = Math.Clamp(available - wanted, MinBodyHeight, available - MinLogHeight);
            // The handler is detached before the distance is set, so this runs once even if
            // setting it raises another layout pass.
            split.Layout -= Arranged;
            try
            {
                split.SplitterDistance = distance;
            }
            catch
            {
                // Ignored: keep the current distance.
            }
            // ready is set only after the initial distance, so a move raised by that distance is
            // never saved as the log height.
            ready = true;
            TryFit();
        }

        split.Layout += Arranged;

        if (fitBody)
        {
            split.Resize += (_, _) => TryFit();
            body.VisibleChanged += (_, _) => TryFit();
            // Only controls present now are watched; top- and bottom-docked ones are those whose
            // height counts in MeasureContentHeight.
            foreach (var mayGrow in EveryControl(body).Where(c => c.Dock is DockStyle.Top or DockStyle.Bottom))
                mayGrow.SizeChanged += (_, _) => TryFit();
        }

        split.SplitterMoved += (_, _) =>
        {
            if (!ready) return;
            // In tight mode nothing is saved, and a user move is snapped back to the body's
            // height.
            if (tight)
            {
                TryFit();
                return;
            }
            if (key.Length > 0)
                settings.Current.PanelLogHeights[key] = split.Panel2.Height;
            else
                settings.Current.PanelLogHeight = split.Panel2.Height;
            settings.Save();
        };

        return split;
    }

    // Padding plus the heights of visible top/bottom-docked children plus the tallest visible fill child,
    // measured recursively.
    internal static int MeasureContentHeight(Control container)
    {
        var fixedHeight = container.Padding.Vertical;
        var fillHeight = 0;
        foreach (Control child in container.Controls)
        {
            if (!child.Visible) continue;
            if (child.Dock is DockStyle.Top or DockStyle.Bottom)
                fixedHeight += child.Height;
            else if (child.Dock == DockStyle.Fill)
                fillHeight = Math.Max(fillHeight, Math.Max(child.MinimumSize.Height, MeasureContentHeight(child)));
        }
        return fixedHeight + fillHeight;
    }

    private static IEnumerable<Control> EveryControl(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in EveryControl(child))
                yield return nested;
        }
    }
}
