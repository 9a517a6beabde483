using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.UI;

/// <summary>The names the destination kinds are listed under in the integration panel.</summary>
internal static class IntegrationDestinationKindLabels
{
    public static string Label(this IntegrationDestinationKind kind) => L.T("integration.kind." + kind);
}
