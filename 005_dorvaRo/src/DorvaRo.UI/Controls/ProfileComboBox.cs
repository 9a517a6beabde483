using System.ComponentModel;
using DorvaRo.Domain.Entities;
using DorvaRo.Infrastructure.Services;

namespace DorvaRo.UI.Controls;

/// <summary>
/// Drop-down list of saved connection profiles, grouped by environment in the order the settings list
/// them, each entry marked with its environment colour and engine. <see cref="SelectedProfile"/> is the
/// chosen profile. Refilling the list keeps the chosen profile (matched by id) without raising a
/// selection change; with nothing chosen yet the first profile is taken.
/// </summary>
public sealed class ProfileComboBox : ComboBox
{
    private IReadOnlyList<AppEnvironment> _environments = [];
    private bool _filling;

    public ProfileComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = Math.Max(18, Font.Height + 4);
    }

    /// <summary>The chosen profile, or null when none is.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ConnectionProfile? SelectedProfile => SelectedItem as ConnectionProfile;

    /// <summary>Replaces the list with <paramref name="profiles"/>, ordered by environment (in the order of
    /// <paramref name="environments"/>) and name.</summary>
    public void SetProfiles(IEnumerable<ConnectionProfile> profiles, IReadOnlyList<AppEnvironment>? environments = null)
    {
        _environments = environments ?? [];
        var order = _environments
            .Select((environment, index) => (Name: EnvironmentPath.Normalize(environment.Name), Index: index))
            .GroupBy(position => position.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Index, StringComparer.OrdinalIgnoreCase);
        var before = SelectedProfile;
        var list = profiles
            .OrderBy(p => EnvironmentOrder(p, order))
            .ThenBy(p => EnvironmentPath.Normalize(p.Environment), StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var keep = before is null ? -1 : list.FindIndex(p => p.Id == before.Id);
        var index = keep >= 0 ? keep : list.Count > 0 ? 0 : -1;
        _filling = true;
        try
        {
            BeginUpdate();
            Items.Clear();
            foreach (var profile in list) Items.Add(profile);
            SelectedIndex = index;
        }
        finally
        {
            EndUpdate();
            _filling = false;
        }
        // The same profile stays chosen: nothing changed for the listeners.
        if (keep < 0) OnSelectedIndexChanged(EventArgs.Empty);
    }

    /// <summary>Chooses the profile with <paramref name="id"/>; none when the list does not hold it.</summary>
    public void SelectById(Guid id)
    {
        SelectedIndex = IndexWhere(p => p.Id == id);
    }

    /// <summary>Chooses the profile named <paramref name="name"/> in <paramref name="environment"/>. Without an
    /// environment a name that only one profile carries is enough. None when no profile matches.</summary>
    public void SelectByIdentity(string? environment, string? name)
    {
        var index = IndexWhere(p => p.SameIdentity(environment, name));
        if (index < 0 && string.IsNullOrWhiteSpace(environment))
        {
            var named = Items.OfType<ConnectionProfile>()
                .Where(p => string.Equals(p.Name.Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (named.Count == 1) index = Items.IndexOf(named[0]);
        }
        SelectedIndex = index;
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        if (!_filling) base.OnSelectedIndexChanged(e);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        ItemHeight = Math.Max(18, Font.Height + 4);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index >= 0 && e.Index < Items.Count && Items[e.Index] is ConnectionProfile profile)
        {
            var bounds = e.Bounds;
            var selected = (e.State & DrawItemState.Selected) != 0;
            var swatch = new Rectangle(bounds.X + 3, bounds.Y + 3, 4, Math.Max(4, bounds.Height - 6));
            if (EnvironmentColor(profile) is { } color)
            {
                using var brush = new SolidBrush(color);
                e.Graphics.FillRectangle(brush, swatch);
            }
            var text = profile.IdentityLabel + "  (" + DatabaseTypeInfo.DisplayName(profile.Type) + ")";
            var textBounds = new Rectangle(swatch.Right + 5, bounds.Y, Math.Max(0, bounds.Right - swatch.Right - 5), bounds.Height);
            TextRenderer.DrawText(e.Graphics, text, e.Font ?? Font, textBounds,
                selected ? SystemColors.HighlightText : ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        e.DrawFocusRectangle();
        base.OnDrawItem(e);
    }

    private int IndexWhere(Func<ConnectionProfile, bool> match)
    {
        for (var i = 0; i < Items.Count; i++)
            if (Items[i] is ConnectionProfile profile && match(profile)) return i;
        return -1;
    }

    private static int EnvironmentOrder(ConnectionProfile profile, IReadOnlyDictionary<string, int> order)
    {
        foreach (var level in EnvironmentPath.SelfAndAncestors(profile.Environment))
            if (order.TryGetValue(level, out var index)) return index;
        return int.MaxValue;
    }

    /// <summary>The colour of the profile's environment, inherited from the nearest parent that has one
    /// of its own; null when none does.</summary>
    private Color? EnvironmentColor(ConnectionProfile profile)
    {
        foreach (var level in EnvironmentPath.SelfAndAncestors(profile.Environment))
        {
            var environment = _environments.FirstOrDefault(env => !env.InheritColor
                && string.Equals(EnvironmentPath.Normalize(env.Name), level, StringComparison.OrdinalIgnoreCase));
            if (environment is not null) return Color.FromArgb(environment.ColorArgb);
        }
        return null;
    }
}
