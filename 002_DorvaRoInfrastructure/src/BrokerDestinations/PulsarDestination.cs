/*
 * Publishes batches of delivery envelopes to a Pulsar topic through DotPulsar and returns one
 * DeliveryResult per envelope. The constructor reads the service URI, topic, key template and
 * timeout from the destination config, and the token from the secrets map. SendAsync calls
 * EnsureProducerAsync, which builds the shared _client and _producer when they are missing and
 * waits for the producer to connect. It then runs SendOneAsync once for each envelope.
 * DisposeAsync releases whatever EnsureProducerAsync created.
 */
using DotPulsar;
using DotPulsar.Abstractions;
using DotPulsar.Exceptions;
using DotPulsar.Extensions;
using System.Net.Sockets;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Integration;
using DorvaRo.Localization;
using Sql;

namespace BrokerDestinations;

// Pulsar broker destination. DotPulsar needs a persistent binary connection with async
// establishment, so the client and producer are created lazily on first use
// rather than inside the integration factory.

internal sealed class PulsarDestination : IIntegrationDestination, IAsyncDisposable
{
    /// <summary>
    /// Describes the six settings this destination exposes, with kinds Text, Text, Text, Secret,
    /// Text and Number. The constructor reads the first three keys and the sixth from the config,
    /// and looks up the fourth, the Secret one, in the secrets map.
    /// </summary>
    public static readonly DestinationField[] Fields =
    [
        new(StringTable.Text228(), StringTable.Text298(), DestinationFieldKind.Text, StringTable.Text299(), null, StringTable.Text300(), false, StringTable.Text19()),
        new(StringTable.Text219(), StringTable.Text247(), DestinationFieldKind.Text, StringTable.Text19(), null, StringTable.Text301(), false, StringTable.Text19()),
        new(StringTable.Text210(), StringTable.Text249(), DestinationFieldKind.Text, StringTable.Text19(), null, StringTable.Text250(), false, StringTable.Text19()),
        new(StringTable.Text296(), StringTable.Text302(), DestinationFieldKind.Secret, StringTable.Text19(), null, StringTable.Text303(), false, StringTable.Text19()),
        new(StringTable.Text304(), StringTable.Text305(), DestinationFieldKind.Text, StringTable.Text19(), null, StringTable.Text306(), true, StringTable.Text19()),
        new(StringTable.Text235(), StringTable.Text270(), DestinationFieldKind.Number, StringTable.Text271(), null, StringTable.Text307(), true, StringTable.Text19())
    ];

    private readonly IntegrationDestination _config;
    private readonly Uri _serviceUrl;
    private readonly string _topic;
    private readonly string _keyTemplate;
    private readonly string _token;
    private readonly TimeSpan _timeout;

    private IPulsarClient? _client;
    private IProducer<byte[]>? _producer;

    public PulsarDestination(IntegrationDestination config, IReadOnlyDictionary<string, string> secrets)
    {
        _config = config;
        // new Uri throws if the configured text is not an absolute URI, so a bad value fails at
        // construction rather than at the first send.
        _serviceUrl = new Uri(config.Get(StringTable.Text228(), StringTable.Text19()));
        _topic = config.Get(StringTable.Text219(), StringTable.Text19());
        _keyTemplate = config.Get(StringTable.Text210(), StringTable.Text19());
        _token = BrokerDestinationFactory.GetValueOrEmpty(secrets, StringTable.Text296());
        // Clamped to 5–600 seconds, with 30 passed to GetInt as its fallback, so a configured 2
        // gives 5 s and 1000 gives 600 s. The same span bounds the connect wait and each
        // individual send.
        _timeout = TimeSpan.FromSeconds(Math.Clamp(config.GetInt(StringTable.Text235(), 30), 5, 600));
    }

    public int PreferredBatchSize => 200;

    public string Describe() => Localizer.T(StringTable.Text297(), _serviceUrl.Host, Port, _topic);

    /// <summary>
    /// Uri reports a port of -1 when none is written and the scheme has no default. In that case
    /// this falls back to 6651 if the scheme equals StringTable.Text230() and to 6650 for any other
    /// scheme.
    /// </summary>
    private int Port => _serviceUrl.Port > 0 ? _serviceUrl.Port : _serviceUrl.Scheme == StringTable.Text230() ? 6651 : 6650;

    /// <summary>
    /// Only opens a connection to the host and port through the shared helper, passing whether the
    /// scheme equals Text230(). It builds no Pulsar client or producer.
    /// </summary>
    public Task TestAsync(CancellationToken ct)
        => BrokerDestinationFactory.ConnectAsync(_serviceUrl.Host, Port, _serviceUrl.Scheme == StringTable.Text230(), ct);

    private async Task<IProducer<byte[]>> EnsureProducerAsync(CancellationToken ct)
    {
        // This source alone limits the wait for the producer to reach Connected to _timeout.
        using var connectCts = new CancellationTokenSource(_timeout);
        connectCts.CancelAfter(_timeout);

        // Built once and kept even after a failed connect. The token is trimmed here, so
        // surrounding whitespace in the secret is not sent.
        _client ??= PulsarClient.Builder()
            .ServiceUrl(_serviceUrl)
            .Authentication(AuthenticationFactory.Token(_token.Trim()))
            .Build();

        // Rebuilt only after the catch below has set it back to null.
        _producer ??= _client.NewProducer(Schema.ByteArray)
            .Topic(_topic)
            .Create();

        try
        {
            // Waits until the producer reports Connected or connectCts fires. Any other returned
            // state is turned into an InvalidOperationException named after that state, which the
            // catch below then wraps.
            var availability = await _producer.State.OnStateChangeTo(ProducerState.Connected, connectCts.Token).ConfigureAwait(false);
            if (availability != ProducerState.Connected)
                throw new InvalidOperationException(availability.ToString());
            return _producer;
        }
        catch (Exception ex) when (ex is DotPulsarException or InvalidOperationException or SocketException or IOException or OperationCanceledException)
        {
            // Disposing and clearing the producer makes the next call create a fresh one instead
            // of waiting again on one that failed. The caller sees only the wrapped
            // InvalidOperationException.
            await _producer.DisposeAsync().ConfigureAwait(false);
            _producer = null;
            throw new InvalidOperationException(Localizer.T(Strings.IntDf_PulsarConnectFailed(), Describe(), ex.Message), ex);
        }
    }

    public async Task<IReadOnlyList<DeliveryResult>> SendAsync(IReadOnlyList<DeliveryEnvelope> batch, CancellationToken ct)
    {
        IProducer<byte[]> producer;
        try
        {
            producer = await EnsureProducerAsync(ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // A failed connection marks every envelope NotSent with the same text; for example, a
            // batch of 3 yields 3 identical results and nothing reaches the producer.
            return Enumerable.Repeat(DeliveryResult.NotSent(ex.Message), batch.Count).ToArray();
        }

        // Queue the whole batch concurrently so the producer's internal batching
        // can use it, then await every send.
        var sends = new Task<DeliveryResult>[batch.Count];
        for (var i = 0; i < batch.Count; i++)
            sends[i] = SendOneAsync(producer, batch[i], ct);

        // Task.WhenAll keeps task order, so result i belongs to batch[i].
        return await Task.WhenAll(sends).ConfigureAwait(false);
    }

    private async Task<DeliveryResult> SendOneAsync(IProducer<byte[]> producer, DeliveryEnvelope item, CancellationToken ct)
    {
        var metadata = new MessageMetadata();
        try
        {
            // An empty template leaves the message without a key.
            if (_keyTemplate.Length > 0)
                metadata.Key = IntegrationTemplate.Resolve(_keyTemplate, item.ModelValues);
            // Each named header becomes a message property under its trimmed name, with its value
            // resolved against the envelope's model values. A later header with the same trimmed
            // name overwrites an earlier one.
            foreach (var prop in BrokerDestinationFactory.GetNamedHeaders(_config))
                metadata[prop.Name.Trim()] = IntegrationTemplate.Resolve(prop.Value, item.ModelValues);
        }
        catch (FormatException ex)
        {
            // A template that cannot be resolved stops only this envelope, before the producer
            // sees it. The rest of the batch is still sent.
            return DeliveryResult.NotSent(ex.Message);
        }

        using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each send gets its own _timeout on top of the caller's token.
        sendCts.CancelAfter(_timeout);
        try
        {
            var messageId = await producer.Send(metadata, item.Payload, sendCts.Token).ConfigureAwait(false);
            return DeliveryResult.Confirmed(messageId.ToString()!);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation the caller did not request means the timeout fired, and the message may
            // or may not have been stored, so the result is Unknown. Caller cancellation is not
            // caught here and surfaces through Task.WhenAll.
            return DeliveryResult.Unknown(Localizer.T(StringTable.StoredText593()));
        }
        catch (Exception ex) when (ex is DotPulsarException or InvalidOperationException or IOException)
        {
            // Broker and I/O errors raised during the send are also reported as Unknown, carrying
            // the error text.
            return DeliveryResult.Unknown(Localizer.T(StringTable.StoredText600(), ex.Message));
        }
    }

    /// <summary>
    /// Disposes the producer before the client it came from. Either may be null if
    /// EnsureProducerAsync never ran, or, for the producer, if the last connect attempt failed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_producer is not null)
            await _producer.DisposeAsync().ConfigureAwait(false);
        if (_client is not null)
            await _client.DisposeAsync().ConfigureAwait(false);
    }
}
