using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>One delivery destination, buffered by its pipeline and flushed in batches per the preferred size.</summary>
public interface IIntegrationDestination : IAsyncDisposable
{
    /// <summary>
    /// Size the pipeline uses when it flushes buffered envelopes to SendAsync.
    /// </summary>
    int PreferredBatchSize { get; }

    /// <summary>One-line description for exports and logs.</summary>
    string Describe();

    /// <summary>Verifies the destination reaches its target, without sending anything: a URL, that the broker is up, that the procedure or SOAP action exists, and so
    /// on. Throws the provider error on failure.</summary>
    Task TestAsync(CancellationToken ct);

    /// <summary>
    /// Takes one flushed batch and returns the delivery results for it.
    /// </summary>
    Task<IReadOnlyList<DeliveryResult>> SendAsync(IReadOnlyList<DeliveryEnvelope> batch, CancellationToken ct);
}
