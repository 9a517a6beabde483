using System.Text;
using Confluent.Kafka;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Integration;
using DorvaRo.Localization;
using Sql;

namespace BrokerDestinations;

/// <summary>
/// A broker destination of kind <c>kafka</c>. It builds one producer lazily and keeps it for
/// later sends. Headers are resolved per message from the destination's named header pairs.
///
/// <para>Delivery outcomes: a result with <c>PersistenceStatus = Persisted</c> is
/// <see cref="DeliveryResult.Confirmed"/>, and any other status is
/// <see cref="DeliveryResult.Unknown"/>. A <c>ProduceException</c> whose result is
/// <c>PossiblyPersisted</c> is <see cref="DeliveryResult.Unknown"/>. A broker error is
/// <see cref="DeliveryResult.Rejected"/>. Any other Kafka failure, or a template that cannot be
/// resolved, is <see cref="DeliveryResult.NotSent"/>.</para>
///
/// <para>Batching: the total per-message timeout comes from the destination's timeout setting
/// (default 30s, clamped to [5s, 600s]), and the preferred batch size is 500.</para>
/// </summary>
internal sealed class KafkaDestination : IIntegrationDestination, IAsyncDisposable
{
    private readonly IntegrationDestination _config;
    private readonly ProducerConfig _producerConfig;
    private readonly string _topic;
    private readonly string _keyTemplate;
    private IProducer<byte[], byte[]>? _producer;

    public KafkaDestination(IntegrationDestination config, IReadOnlyDictionary<string, string> secrets)
    {
        _config = config;
        _topic = config.Get(StringTable.Text219(), StringTable.Text19());
        _keyTemplate = config.Get(StringTable.Text210(), StringTable.Text19());

        var timeoutMs = Math.Clamp(config.GetInt(StringTable.Text235(), 30), 5, 600) * 1000;
        _producerConfig = new ProducerConfig
        {
            BootstrapServers = config.Get(StringTable.Text217(), StringTable.Text19()),
            ClientId = config.Get(StringTable.Text236(), StringTable.Text149()),

            EnableIdempotence = true,
            Acks = Acks.All,

            // MessageTimeoutMs = producer queue+retry budget, SocketTimeoutMs = per-broker-request
            // timeout: both follow the per-send timeout above.
            MessageTimeoutMs = timeoutMs,
            SocketTimeoutMs = Math.Min(timeoutMs, 60000),

            LingerMs = 5,

            SecurityProtocol = Enum.Parse<SecurityProtocol>(config.Get(StringTable.Text221(), StringTable.Text222()), true),

            CompressionType = Enum.Parse<CompressionType>(config.Get(StringTable.Text237(), StringTable.Text238()), true),
        };

        // SASL-only fields: assigned only when SecurityProtocol actually enables SASL.
        if (_producerConfig.SecurityProtocol is SecurityProtocol.SaslSsl or SecurityProtocol.SaslPlaintext)
        {
            _producerConfig.SaslMechanism = Enum.Parse<SaslMechanism>(config.Get(StringTable.Text239(), StringTable.Text240()), true);
            _producerConfig.SaslUsername = config.Get(StringTable.Text52(), StringTable.Text19());
            _producerConfig.SaslPassword = BrokerDestinationFactory.GetValueOrEmpty(secrets, StringTable.Text66());
        }

        if (config.Get(StringTable.Text241(), StringTable.Text19()).Length > 0)
        {
            _producerConfig.SslCaLocation = config.Get(StringTable.Text241(), StringTable.Text19());
        }
    }

    public int PreferredBatchSize => 500;

    public string Describe() => $"{_config.Kind}{StringTable.Text99()}{_producerConfig.BootstrapServers}{StringTable.Text242()}{_topic}{StringTable.Text243()}{_producerConfig.SecurityProtocol}{StringTable.Text244()}";

    /// <summary>
    /// Verifies that the brokers answer with metadata and that the configured topic exists
    /// without an error; the test never creates the topic.
    /// </summary>
    public Task TestAsync(CancellationToken ct) => Task.Run(() =>
    {
        using var adminClient = new AdminClientBuilder(new AdminClientConfig(_producerConfig)
        {
            SocketTimeoutMs = 10000,
        }).SetLogHandler(static (_, _) => { }).SetErrorHandler(static (_, _) => { }).Build();

        var metadata = adminClient.GetMetadata(TimeSpan.FromSeconds(15));
        if (metadata.Brokers.Count == 0)
        {
            throw new InvalidOperationException(Localizer.T(StringTable.Text273()));
        }

        if (!metadata.Topics.Any(t => t.Topic == _topic && !t.Error.IsError))
        {
            throw new InvalidOperationException(Localizer.T(StringTable.Text274(), metadata.Brokers.Count, _topic));
        }
    }, ct);

    public async Task<IReadOnlyList<DeliveryResult>> SendAsync(IReadOnlyList<DeliveryEnvelope> batch, CancellationToken ct)
    {
        _producer ??= new ProducerBuilder<byte[], byte[]>(_producerConfig)
            .SetLogHandler(static (_, _) => { })
            .SetErrorHandler(static (_, _) => { })
            .Build();
        var tasks = new Task<DeliveryResult>[batch.Count];
        for (var i = 0; i < batch.Count; i++)
        {
            tasks[i] = SendOneAsync(_producer, batch[i], ct);
        }

        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private async Task<DeliveryResult> SendOneAsync(IProducer<byte[], byte[]> producer, DeliveryEnvelope item, CancellationToken ct)
    {
        Message<byte[], byte[]> message;
        try
        {
            message = new Message<byte[], byte[]>
            {
                Key = _keyTemplate.Length == 0 ? null : Encoding.UTF8.GetBytes(IntegrationTemplate.Resolve(_keyTemplate, item.ModelValues)),
                Value = item.Payload,
                Headers = new Headers(),
            };
            foreach (var nameValue in BrokerDestinationFactory.GetNamedHeaders(_config))
            {
                message.Headers.Add(nameValue.Name.Trim(), Encoding.UTF8.GetBytes(IntegrationTemplate.Resolve(nameValue.Value, item.ModelValues)));
            }
        }
        catch (FormatException ex)
        {
            return DeliveryResult.NotSent(ex.Message);
        }

        try
        {
            var deliveryResult = await producer.ProduceAsync(_topic, message, ct).ConfigureAwait(false);
            return deliveryResult.Status switch
            {
                PersistenceStatus.Persisted => DeliveryResult.Confirmed(
                    $"{deliveryResult.Topic}{StringTable.StoredText585()}{deliveryResult.Partition.Value}{StringTable.StoredText586()}{deliveryResult.Offset.Value}"),
                PersistenceStatus.NotPersisted => DeliveryResult.Unknown(Localizer.T(StringTable.StoredText584(), deliveryResult.Status)),
                _ => DeliveryResult.Unknown(Localizer.T(StringTable.StoredText584(), deliveryResult.Status)),
            };
        }
        catch (ProduceException<byte[], byte[]> ex) when (ex.DeliveryResult?.Status == PersistenceStatus.PossiblyPersisted)
        {
            // The broker may have received the message: never promote a Confirmed here.
            return DeliveryResult.Unknown(ex.Error.Reason);
        }
        catch (ProduceException<byte[], byte[]> ex)
        {
            return ex.Error.IsBrokerError
                ? DeliveryResult.Rejected(ex.Error.Reason)
                : DeliveryResult.NotSent(ex.Error.Reason);
        }
        catch (KafkaException ex)
        {
            return DeliveryResult.NotSent(ex.Error.Reason);
        }
    }

    /// <summary>
    /// Flushes and disposes the cached producer, if one was built.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_producer is not null)
        {
            try
            {
                _producer.Flush(TimeSpan.FromSeconds(5));
            }
            catch (KafkaException)
            {
                // Best-effort flush on dispose.
            }

            _producer.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Field descriptors for this destination kind: brokers, topic, message key, security
    /// protocol, SASL mechanism and login, client id, CA certificate path, compression and timeout.
    /// </summary>
    public static readonly DestinationField[] Fields =
    [
        new(StringTable.Text217(), StringTable.Text245(), DestinationFieldKind.Text, StringTable.Text19(), null, StringTable.Text246(), false, StringTable.Text19()),
        new(StringTable.Text219(), StringTable.Text247(), DestinationFieldKind.Text, StringTable.Text19(), null, StringTable.Text248(), false, StringTable.Text19()),
        new(StringTable.Text210(), StringTable.Text249(), DestinationFieldKind.Text, StringTable.Text19(), null, StringTable.Text250(), false, StringTable.Text19()),
        new(StringTable.Text221(), StringTable.Text251(), DestinationFieldKind.Choice, StringTable.Text222(), [StringTable.Text222(), StringTable.Text252(), StringTable.Text253(), StringTable.Text254()], StringTable.Text19(), false, StringTable.Text19()),
        new(StringTable.Text239(), StringTable.Text255(), DestinationFieldKind.Choice, StringTable.Text240(), [StringTable.Text240(), StringTable.Text256(), StringTable.Text257()], StringTable.Text19(), false, StringTable.Text258()),
        new(StringTable.Text52(), StringTable.Text259(), DestinationFieldKind.Text, StringTable.Text19(), null, StringTable.Text19(), false, StringTable.Text258()),
        new(StringTable.Text66(), StringTable.Text260(), DestinationFieldKind.Secret, StringTable.Text19(), null, StringTable.Text19(), false, StringTable.Text258()),
        new(StringTable.Text236(), StringTable.Text261(), DestinationFieldKind.Text, StringTable.Text149(), null, StringTable.Text19(), true, StringTable.Text19()),
        new(StringTable.Text241(), StringTable.Text262(), DestinationFieldKind.Text, StringTable.Text19(), null, StringTable.Text263(), true, StringTable.Text264()),
        new(StringTable.Text237(), StringTable.Text265(), DestinationFieldKind.Choice, StringTable.Text238(), [StringTable.Text238(), StringTable.Text266(), StringTable.Text267(), StringTable.Text268(), StringTable.Text269()], StringTable.Text19(), true, StringTable.Text19()),
        new(StringTable.Text235(), StringTable.Text270(), DestinationFieldKind.Number, StringTable.Text271(), null, StringTable.Text272(), true, StringTable.Text19()),
    ];
}
