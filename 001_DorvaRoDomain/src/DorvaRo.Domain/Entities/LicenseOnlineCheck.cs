using System;

namespace DorvaRo.Domain.Entities;

/// <summary>
/// Esito dell'ultima verifica online della licenza. Solo stato descritto:
/// le stringhe per l'utente (Title/Message/Manual) le mette il presenter.
/// ErrorCode porta un codice stabile tipo "http-404", "no-email", "no-url".
/// Non c'e' nessun tempo di scadenza di rete: la finestra di grazia rispetto
/// al period_until della licenza e' puramente informativa.
/// </summary>
public sealed record LicenseOnlineCheck(
    LicenseOnlineCheckStatus Status,
    DateTimeOffset? LastSuccessUtc,
    string? ErrorCode = null)
{
    /// <summary>
    /// Codice di errore del download se l'utente ha saltato la verifica online
    /// e ha importato il file di licenza a mano (pagina/client irraggiungibili).
    /// </summary>
    public const string ManualActivation = "manual-activation";
}
