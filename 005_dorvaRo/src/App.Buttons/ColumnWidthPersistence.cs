/*
 * Keeps grid and list view column widths in the app settings under a caller-chosen key. Each Bind
 * call has its own applying flag, shared by its local Apply and Save, so widths set during a
 * restore aren't saved back. Grids store a map from column name to width; list views store widths
 * as comma-separated text in column order.
 */
using System.Windows.Forms;
using DorvaRo.Infrastructure.Services;

namespace App.Buttons;

/// <summary>
/// Persists grid and list view column widths in the app settings: widths are saved (debounced)
/// whenever the user resizes a column, and reapplied when the control's handle is created or,
/// for grids, when a column is added.
/// </summary>
internal static class ColumnWidthPersistence
{
    /// <summary>
    /// Saved widths at or below this are ignored on restore, leaving the column's current width.
    /// </summary>
    private const int MinWidth = 10;

    public static void BindGridColumns(DataGridView grid, string key, IAppSettings settings)
    {
        var applying = false;

        void Apply()
        {
            if (!settings.Current.GridColumns.TryGetValue(key, out var saved)) return;
            applying = true;
            try
            {
                foreach (DataGridViewColumn c in grid.Columns)
                    if (!string.IsNullOrEmpty(c.Name) && saved.TryGetValue(c.Name, out var w) && w > MinWidth) c.Width = w;
            }
            finally { applying = false; }
        }

        void Save()
        {
            var dict = new Dictionary<string, int>();
            foreach (DataGridViewColumn c in grid.Columns)
                if (!string.IsNullOrEmpty(c.Name) && c.Visible) dict[c.Name] = c.Width;
            // Replaces the whole map for this key, so widths of columns hidden at save time are
            // dropped.
            settings.Current.GridColumns[key] = dict;
            settings.Save();
        }

        // Resizes arriving within 400 ms of each other collapse into a single Save after the last
        // one.
        var save = Debounce(400, Save);
        grid.ColumnAdded += (_, _) => Apply();
        // Width changes made before the handle exists, such as during construction, are not saved.
        grid.ColumnWidthChanged += (_, _) => { if (!applying && grid.IsHandleCreated) save(); };
        if (grid.IsHandleCreated) Apply(); else grid.HandleCreated += (_, _) => Apply();
    }

    public static void BindListViewColumns(ListView list, string key, IAppSettings settings)
    {
        var applying = false;

        void Apply()
        {
            if (!settings.Current.ListViewColumns.TryGetValue(key, out var csv)) return;
            var parts = csv.Split(',');
            applying = true;
            try
            {
                // Extra saved entries or extra columns are left alone; for example, "120,x,5" sets
                // only column 0, to 120.
                for (var i = 0; i < list.Columns.Count && i < parts.Length; i++)
                    if (int.TryParse(parts[i], out var w) && w > MinWidth) list.Columns[i].Width = w;
            }
            finally { applying = false; }
        }

        void Save()
        {
            settings.Current.ListViewColumns[key] = string.Join(",", list.Columns.Cast<ColumnHeader>().Select(c => c.Width));
            settings.Save();
        }

        var save = Debounce(400, Save);
        list.ColumnWidthChanged += (_, _) => { if (!applying && list.IsHandleCreated) save(); };
        if (list.IsHandleCreated) Apply(); else list.HandleCreated += (_, _) => Apply();
    }

    private static Action Debounce(int ms, Action action)
    {
        var timer = new System.Windows.Forms.Timer { Interval = ms };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        // Each call restarts the countdown, so the action runs once, only after calls stop for the
        // interval.
        return () => { timer.Stop(); timer.Start(); };
    }
}
