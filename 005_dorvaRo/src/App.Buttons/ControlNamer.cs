/*
 * When the data directory is overridden, a repeating timer walks every open form's control tree
 * and, by reflection, sets each unnamed control's Name to the name of the field that holds it.
 */
using System.Windows.Forms;
using DorvaRo.Domain;

namespace App.Buttons;

/// <summary>Gives unnamed controls the names of the fields that hold them, while the data
/// directory is overridden.</summary>
internal static class ControlNamer {
    public static void ScheduleNaming() {
        if (!AppDataDir.IsOverridden) {
            return;
        }
        // Nothing stops this timer, so it fires every 400 ms for as long as it lives, and controls
        // created later are named too.
        var t = new System.Windows.Forms.Timer { Interval = 400 };
        t.Tick += (_, _) => { foreach (Control c in Application.OpenForms) { NameControlsRecursively((Form)c); } };
        t.Start();
    }

    internal static void NameControlsRecursively(Control x) {
        NameFields(x);
        foreach (Control c in x.Controls) {
            NameControlsRecursively(c);
        }
    }

    private static void NameFields(Control x) {
        // DeclaredOnly returns just one level's fields, so the loop climbs base types itself,
        // stopping before Control.
        for (var t = x.GetType(); t != null && t != typeof(Control); t = t.BaseType!) {
            foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.DeclaredOnly)) {
                if (!typeof(Control).IsAssignableFrom(f.FieldType)) {
                    continue;
                }
                // Only empty names are filled, so if two fields hold one control, the first one
                // found wins, derived types first.
                if (f.GetValue(x) is Control c && string.IsNullOrEmpty(c.Name)) {
                    c.Name = f.Name;
                }
            }
        }
    }
}
