namespace DorvaRo.Domain.Entities;

/// <summary>
/// Esito di un tentativo di attivazione manuale (incolla licenza + email + codice).
/// Ok = true: attivata. Ok = false con OfferManual = true: la licenza va bene, ma il
/// codice di attivazione è ancora legato a un'altra macchina (il server resetta
/// l'assegnazione del codice solo quando scade il periodo): il client suggerisce
/// di passare alla modalità offline aggiornabile, che non usa il codice.
/// </summary>
public sealed record LicenseActivationResult(
    bool Ok,
    string UserMessage,
    bool OfferManual = false,
    string? ErrorCode = null);
