namespace DorvaRo.Domain.Entities;

/// <summary>
/// Decisioni pure sulle regole di un profilo: niente database, niente UI. Chi e' tra le due
/// ante le applica al proprio possesso del dato — TableSelectionStep alla riga in deposito,
/// BidirectionalWizardFlow al diff di cio' che sarebbe scritto.
/// </summary>
public static class ProfileAccessRules
{
    /// <summary>
    /// Vero se almeno una delle operazioni che il diff cataloga scriverebbe di fatto, con la
    /// scrittura delle op approvate, sarebbe impedita dalla modalita' in sola lettura.
    ///
    /// Dove si chiama: sul diff approvato (singolo e batch, e il triggerDiff del wizard scheduled),
    /// non sul `diff.Impact.BlocksWrites` di OnDiff, che l'utente non ha ancora approvato e che la
    /// finestra «Sync all due tables» recalcola per ogni coppia.
    /// </summary>
    public static bool WriteBlockedByProfile(this ProfileAccess access, SyncImpact impact) =>
        impact.Writes && access == ProfileAccess.ReadOnly;

    /// <summary>
    /// Vero se il diff cancellera' righe ma il profilo non concede delete.
    /// </summary>
    public static bool DeleteNotGrantedByProfile(this ProfileAccess access, SyncImpact impact) =>
        impact.DeletesAll && access is ProfileAccess.ReadOnly or ProfileAccess.Write;
}
