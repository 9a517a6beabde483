namespace DorvaRo.Domain.Entities;

/// <summary>
/// Lo stato di licenza proiettato per binding e UI. Mai nullo: il fallback è
/// sempre Trial con Reason valorizzato. LicenseeEmail NON viene mai esportato
/// in chiaro dall'API — consumer che ne hanno bisogno leggono LicenseeEmailMasked.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseEdition Edition,
    string? LicenseId,
    string? LicenseeEmail,
    DateTimeOffset? IssuedUtc,
    DateTimeOffset? ExpiresUtc,
    string? StatusReason,
    DateTimeOffset? UpdatesUntilUtc = null,
    string? EditionCode = null,
    int? DeviceLimit = null,
    DateTimeOffset? ClockFloorUtc = null)
{
    /// <summary>
    /// Giorni di presavviso del rinnovo: sotto questa soglia il LicenseBanner avvisa che
    /// aggiornamenti e supporto scadono. Un costante nostro, non un valore del server:
    /// quante volte chiedere all'utente di rinnovare non e' condiviso tra le macchine.
    /// </summary>
    public const int RenewalNoticeDays = 30;

    /// <summary>Vero se la licenza è attiva (Edition == Full).</summary>
    public bool IsActivated => Edition == LicenseEdition.Full;

    /// <summary>Il tier dell'edizione della licenza; senza licenza Free.</summary>
    public LicenseTier Tier => IsActivated ? EditionCapabilities.TierFor(EditionCode) : LicenseTier.Free;

    /// <summary>Vero se la licenza sblocca la funzionalita' richiesta.</summary>
    public bool Allows(Capability capability) => EditionCapabilities.Allows(Tier, capability);

    /// <summary>
    /// ReferenceBenchmark needs the Pro tier, so Free and Desktop (the "standard" code) return
    /// false.
    /// </summary>
    public bool CanRunReferenceBenchmark => Allows(Capability.ReferenceBenchmark);

    /// <summary>Righe massime per esecuzione; nullo se la licenza le sblocca tutte.</summary>
    public int? MaxRowsPerRun => Allows(Capability.UnlimitedRows) ? null : 100;

    /// <summary>
    /// Vero se gli aggiornamenti sono coperti a oggi. Una licenza a vita (UpdatesUntilUtc nullo)
    /// e' sempre aggiornata; nella finestra di grazia vale il valore scritto nel formato:
    /// nessun orologio interno puo' contraddirlo, e a opporsi basta riportare l'orologio indietro.
    /// </summary>
    public bool UpdatesActive => UpdatesUntilUtc is not { } until || until > Now;

    /// <summary>
    /// Ora effettiva: quella di macchina, piu' avanti se ne e' gia' emerso il piano dall'indice
    /// di un server (ClockFloorUtc). Un orologio indietro rispetto all'ultima risposta del
    /// server non vale: la data non e' un dato controllato dall'utente, e' il pavimento piu' alto che ha scritto.
    /// </summary>
    public DateTimeOffset Now =>
        ClockFloorUtc is { } floor && floor > DateTimeOffset.UtcNow ? floor : DateTimeOffset.UtcNow;

    /// <summary>
    /// Giorni rimasti prima che gli aggiornamenti scadano, per il presavviso del rinnovo.
    /// Nullo se non c'e' nulla da avvertire: licenza a vita od Free, aggiornamenti non ancora
    /// in scadenza (la soglia e' <see cref="RenewalNoticeDays"/>), gia' oltre: in quel caso
    /// la nag non avverte, per non gridare «rinnova» a chi ha appena rinnovato.
    /// </summary>
    public int? UpdatesDaysLeft
    {
        get
        {
            if (!IsActivated || UpdatesUntilUtc is not { } until) return null;
            // This uses Now rather than the machine clock, so moving the clock back behind
            // ClockFloorUtc cannot lengthen the remaining time.
            var left = until - Now;
            // The value rounds up: 10.2 days left shows 11. Exactly 30 days still warns. Zero or
            // negative time returns null, just like more than 30 days.
            return left > TimeSpan.Zero && left <= TimeSpan.FromDays(RenewalNoticeDays)
                ? (int)Math.Ceiling(left.TotalDays)
                : null;
        }
    }

    /// <summary>
    /// Trial has no EditionCode or UpdatesUntilUtc, so IsActivated is false, Tier is Free,
    /// MaxRowsPerRun is 100 and UpdatesDaysLeft is null.
    /// </summary>
    public static LicenseSnapshot Trial(string? reason = null) =>
        new(LicenseEdition.Trial, null, null, null, null, reason);

    public string? LicenseeEmailMasked => Mask(LicenseeEmail);

    private static string? Mask(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        var at = email.IndexOf('@');
        if (at <= 0) return email; // niente @ iniziale: non riconoscibile, lasciare intatto
        var local = email[..at];
        // At least one star is always written, so a short local part stays masked. "ab@x" becomes
        // "a*@x", "a@x" becomes "a*@x", and "mario@x" becomes "ma***@x". An address starting with
        // "@" is returned unchanged, unmasked.
        var keep = local.Length <= 2 ? local[..1] : local[..2];
        return keep + new string('*', Math.Max(1, local.Length - keep.Length)) + email[at..];
    }
}
