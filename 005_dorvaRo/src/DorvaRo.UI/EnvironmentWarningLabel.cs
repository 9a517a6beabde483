using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.UI;

/// <summary>
/// A warning strip across the top of a panel that copies data from one connection to another. It shows
/// when the target is a production environment, or when production data goes to another environment,
/// and hides otherwise.
/// </summary>
public sealed class EnvironmentWarningLabel : Label
{
    private static readonly Color WriteBack = Color.FromArgb(253, 226, 226);
    private static readonly Color WriteFore = Color.FromArgb(150, 30, 30);
    private static readonly Color CopyBack = Color.FromArgb(255, 243, 205);
    private static readonly Color CopyFore = Color.FromArgb(120, 80, 0);

    public EnvironmentWarningLabel()
    {
        Dock = DockStyle.Top;
        AutoSize = false;
        Height = 28;
        Padding = new Padding(8, 0, 8, 0);
        TextAlign = ContentAlignment.MiddleLeft;
        AutoEllipsis = true;
        Font = new Font(L.UiFont, 9f, FontStyle.Bold);
        Visible = false;
    }

    /// <summary>Shows or hides the warning for a copy from <paramref name="sourceEnvironment"/> to
    /// <paramref name="targetEnvironment"/> (either may be null while nothing is chosen).</summary>
    public void Refresh(string? sourceEnvironment, string? targetEnvironment)
    {
        var source = EnvironmentPath.Normalize(sourceEnvironment);
        var target = EnvironmentPath.Normalize(targetEnvironment);
        if (target.Length > 0 && IsProduction(target))
        {
            ShowWarning(L.T("EnvWarn.TargetProduction", target), WriteBack, WriteFore);
        }
        else if (source.Length > 0 && target.Length > 0 && IsProduction(source)
                 && !string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            ShowWarning(L.T("EnvWarn.ProductionCopy", source, target), CopyBack, CopyFore);
        }
        else
        {
            Visible = false;
            Text = string.Empty;
        }
    }

    private void ShowWarning(string text, Color back, Color fore)
    {
        Text = "⚠  " + text;
        BackColor = back;
        ForeColor = fore;
        Visible = true;
    }

    /// <summary>An environment is production when one of its levels is named so ("Production", "PROD",
    /// "prod-eu"); "Preprod" is not.</summary>
    private static bool IsProduction(string environment)
        => EnvironmentPath.Split(environment).Any(level =>
            level.StartsWith("prod", StringComparison.OrdinalIgnoreCase)
            || level.StartsWith("prd", StringComparison.OrdinalIgnoreCase));
}
