namespace DorvaRo.Domain.Entities;

/// <summary>
/// Configurazione del Postback del profilo: una HTTP API Action rifinita che riceve lo slice.
///
/// Il <see cref="Destination"/> e' la definizione della chiamata HTTP, riusata dalle API Action:
/// URL, metodo, header, auth e certificati arrivano tutti dalla stessa definizione, senza campi duplicati.
/// L'unica cosa che un Postback aggiunge sta in questa classe: quando scatta (insert/update),
/// se includere la riga, come timeout, e un <see cref="Template"/> di body opzionale.
///
/// Mapping con la semantica del client storico: <see cref="IncludeRow"/> e' il suo «Send row».
/// </summary>
public sealed class PostbackOptions
{
    /// <summary>
    /// This is initialised so it is never null on a new instance, and callers can read it without a
    /// null check.
    /// </summary>
    public IntegrationDestination Destination { get; set; } = new();
    /// <summary>
    /// False by default, so a new Postback sends the row only after this is switched on.
    /// </summary>
    public bool IncludeRow { get; set; }
    /// <summary>Timeout della chiamata HTTP. Di default 30 secondi, come il client storico.</summary>
    public int TimeoutSeconds { get; set; } = 30;
    /// <summary>
    /// Insert and update both default to true, so a new Postback fires on both until one is turned
    /// off.
    /// </summary>
    public bool OnInsert { get; set; } = true;
    public bool OnUpdate { get; set; } = true;
    /// <summary>
    /// Template del payload, con segnaposto che riprendono sintassi storica e certificata:
    /// <c>{column}</c>, <c>$column</c>, <c>$data-column</c>, quindi <c>[:column]</c>, <c>:column</c> e
    /// <c>[!column]</c> — il nome, cosi' come sta, e' il valore in inserimento; <c>data-column</c>, quindi
    /// <c>old:column</c> e <c>[&amp;column]</c> — il valore prima dell'aggiornamento; infine <c>[;TXT]</c>,
    /// <c>[TXT]</c> e <c>{TXT}</c> — una stringa fissa, invariata nei sincronizzati.
    /// Vuoto si intende il payload di default ({"table":..,"action":..,"id":..,"row":{..}}).
    /// </summary>
    public string? Template { get; set; }
}
