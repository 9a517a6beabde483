// Restores a small holder of constants that the program uses but that was lost, from its call sites.

namespace App.Buttons;

/// <summary>Error codes the update server answers a download-link request with (snake_case, passed through
/// verbatim in <see cref="DorvaRo.Domain.Entities.UpdateLinkResult.ErrorCode"/>).</summary>
internal static class ManagerErrorCodes
{
    public const string SubscriptionExpired = "subscription_expired";
    public const string NoLicenseBound = "no_license_bound";
}
