/*
 * Builds a RabbitMQ connection factory from one destination's settings and secrets, then publishes
 * envelopes one at a time through a single cached channel. EnsureChannelAsync reopens that
 * channel, and its connection if needed, whenever either has closed. SendOneAsync maps each stage
 * to an outcome: template or header errors and failures to open the channel give NotSent, broker
 * returns and nacks give Rejected, and a timed-out or interrupted publish gives Unknown. TestAsync
 * uses the same channel path. The connection and channel fields are mutable state shared by
 * TestAsync, SendAsync and DisposeAsync.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Infrastructure.Integration;
using DorvaRo.Localization;

using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace BrokerDestinations;

// Publishes each envelope to RabbitMQ on a lazily-opened channel with publisher
// confirms. A return or nack from the broker is Rejected; a confirmation timeout,
// an interrupted channel or an I/O error means the publish may or may not have
// landed → Unknown, surfaced for operator reconciliation (never silently
// duplicated by an in-situ retry).
internal sealed class RabbitMqDestination : IIntegrationDestination, IAsyncDisposable
{
	/// <summary>
	/// The ten entries use the same keys the constructor reads, so renaming a key here needs the
	/// same change there; the last two are marked Advanced.
	/// </summary>
	public static readonly DestinationField[] Fields =
	[
		new(Sql.StringTable.Text47(), Sql.StringTable.Text283(), DestinationFieldKind.Text, Sql.StringTable.Text19(), null, Sql.StringTable.Text19(), Advanced: false,
			Sql.StringTable.Text19()),
		new(Sql.StringTable.Text49(), Sql.StringTable.Text284(), DestinationFieldKind.Number,
			Sql.StringTable.Text285(), null, Sql.StringTable.Text286(), Advanced: false, Sql.StringTable.Text19()),
		new(Sql.StringTable.Text278(), Sql.StringTable.Text287(), DestinationFieldKind.Text, Sql.StringTable.Text44(), null, Sql.StringTable.Text19(), Advanced: false, Sql.StringTable.Text19()),
		new(Sql.StringTable.Text52(), Sql.StringTable.Text259(), DestinationFieldKind.Text, Sql.StringTable.Text279(), null, Sql.StringTable.Text19(), Advanced: false, Sql.StringTable.Text19()),
		new(Sql.StringTable.Text66(), Sql.StringTable.Text260(), DestinationFieldKind.Secret, Sql.StringTable.Text19(), null, Sql.StringTable.Text19(), Advanced: false, Sql.StringTable.Text19()),
		new(Sql.StringTable.Text277(), Sql.StringTable.Text288(), DestinationFieldKind.Check, Sql.StringTable.Text289(), null, Sql.StringTable.Text19(), Advanced: false, Sql.StringTable.Text19()),
		new(Sql.StringTable.Text275(), Sql.StringTable.Text290(), DestinationFieldKind.Text, Sql.StringTable.Text19(), null, Sql.StringTable.Text291(), Advanced: false, Sql.StringTable.Text19()),
		new(Sql.StringTable.Text226(), Sql.StringTable.Text292(), DestinationFieldKind.Text, Sql.StringTable.Text19(), null, Sql.StringTable.Text293(), Advanced: false, Sql.StringTable.Text19()),
		new(Sql.StringTable.Text276(), Sql.StringTable.Text294(), DestinationFieldKind.Check,
			Sql.StringTable.Text295(), null, Sql.StringTable.Text19(), Advanced: true, Sql.StringTable.Text19()),
		new(Sql.StringTable.Text235(), Sql.StringTable.Text270(), DestinationFieldKind.Number, Sql.StringTable.Text271(), null, Sql.StringTable.Text272(), Advanced: true,
			Sql.StringTable.Text19()),
	];

	/// <summary>
	/// Kept so the named headers can be read again for every message.
	/// </summary>
	private readonly IntegrationDestination _config;
	/// <summary>
	/// Built once and reused for every reconnect, so settings changes need a new instance.
	/// </summary>
	private readonly RabbitMQ.Client.ConnectionFactory _factory;
	/// <summary>
	/// When empty, TestAsync skips the passive exchange check and messages show a substitute label
	/// instead of the name.
	/// </summary>
	private readonly string _exchange;
	/// <summary>
	/// A template, resolved against each envelope's ModelValues, so the key can differ per message.
	/// </summary>
	private readonly string _routingKey;
	private readonly bool _persistent;
	private readonly TimeSpan _timeout;
	/// <summary>
	/// Null until the first test or send; replaced by EnsureChannelAsync after a close.
	/// </summary>
	private IConnection? _connection;
	private IChannel? _channel;

	public RabbitMqDestination(IntegrationDestination config, IReadOnlyDictionary<string, string> secrets)
	{
		_config = config;
		_exchange = config.Get(Sql.StringTable.Text275(), Sql.StringTable.Text19());
		_routingKey = config.Get(Sql.StringTable.Text226(), Sql.StringTable.Text19());
		_persistent = config.GetBool(Sql.StringTable.Text276(), true);
		// Clamped to 5–600 seconds: a configured 2 becomes 5, 1000 becomes 600, and an absent
		// value gives 30.
		_timeout = TimeSpan.FromSeconds(Math.Clamp(config.GetInt(Sql.StringTable.Text235(), 30), 5, 600));
		// The secure flag also picks the default port: 5671 (AMQPS) when set, 5672 (AMQP)
		// otherwise.
		var secure = config.GetBool(Sql.StringTable.Text277(), false);
		// Automatic recovery is off, so reconnecting happens only in EnsureChannelAsync on the
		// next test or send.
		_factory = new RabbitMQ.Client.ConnectionFactory
		{
			HostName = config.Get(Sql.StringTable.Text47(), Sql.StringTable.Text19()),
			Port = config.GetInt(Sql.StringTable.Text49(),
				secure ? 5671 : 5672),
			VirtualHost = config.Get(Sql.StringTable.Text278(), Sql.StringTable.Text44()),
			UserName = config.Get(Sql.StringTable.Text52(), Sql.StringTable.Text279()),
			Password = BrokerDestinationFactory.GetValueOrEmpty(secrets, Sql.StringTable.Text66()),
			ClientProvidedName = Sql.StringTable.Text280(),
			AutomaticRecoveryEnabled = false,
			RequestedConnectionTimeout = TimeSpan.FromSeconds(15)
		};
		// TLS follows the secure flag rather than a separate switch: an AMQPS port on
		// a plaintext connection is the common misconfiguration this removes.
		if (secure)
			_factory.Ssl = new SslOption { Enabled = true, ServerName = _factory.HostName };
	}

	/// <summary>
	/// Shows the routing key as its unresolved template, not a per-message value.
	/// </summary>
	public string Describe() => Localizer.T(Sql.StringTable.Text281(), _factory.HostName, _factory.Port,
		_factory.VirtualHost, _exchange.Length == 0 ? Sql.StringTable.Text282() : _exchange, _routingKey);

	// Event-driven: one publish per envelope regardless of how many the worker
	// handed over.
	public int PreferredBatchSize => 1;

	/// <summary>
	/// Returns the open cached channel. Otherwise it disposes the dead channel, keeps the
	/// connection if it is still open or replaces it, and opens a fresh channel. Publisher
	/// confirmations with tracking make BasicPublishAsync wait for the broker's answer.
	/// </summary>
	private async Task<IChannel> EnsureChannelAsync(CancellationToken ct)
	{
		if (_channel is { IsOpen: true })
			return _channel;
		if (_channel is not null)
		{
			// Nulled right after disposal so a failure further down never leaves a disposed
			// channel cached.
			await _channel.DisposeAsync().ConfigureAwait(false);
			_channel = null;
		}
		if (_connection is not { IsOpen: true })
		{
			if (_connection is not null)
				await _connection.DisposeAsync().ConfigureAwait(false);
			// Connection failures propagate to the caller, which decides whether they become
			// NotSent or a test error.
			_connection = await _factory.CreateConnectionAsync(ct).ConfigureAwait(false);
		}
		_channel = await _connection.CreateChannelAsync(
			new CreateChannelOptions(publisherConfirmationsEnabled: true,
				publisherConfirmationTrackingEnabled: true, null, 1), ct).ConfigureAwait(false);
		return _channel;
	}

	public async Task TestAsync(CancellationToken ct)
	{
		try
		{
			// A passive declare on a missing exchange is a channel error in AMQP that closes the
			// channel; the IsOpen check in EnsureChannelAsync then reopens it on the next call.
			var channel = await EnsureChannelAsync(ct).ConfigureAwait(false);
			if (_exchange.Length > 0)
				await channel.ExchangeDeclarePassiveAsync(_exchange, ct).ConfigureAwait(false);
		}
		catch (BrokerUnreachableException ex)
		{
			// Only these two exception types are rewrapped; any other failure propagates
			// unchanged.
			throw new InvalidOperationException(Flat(ex));
		}
		catch (OperationInterruptedException ex)
		{
			throw new InvalidOperationException(Localizer.T(Sql.StringTable.StoredText597(), ex.ShutdownReason?.ReplyText ?? ex.Message));
		}
	}

	public async Task<IReadOnlyList<DeliveryResult>> SendAsync(
		IReadOnlyList<DeliveryEnvelope> batch, CancellationToken ct)
	{
		// Results stay index-aligned with the batch.
		var results = new DeliveryResult[batch.Count];
		for (var index = 0; index < batch.Count; index++)
		{
			// A cancellation throws here instead of returning the results gathered so far.
			ct.ThrowIfCancellationRequested();
			results[index] = await SendOneAsync(batch[index], ct).ConfigureAwait(false);
		}
		return results;
	}

	private async Task<DeliveryResult> SendOneAsync(DeliveryEnvelope item, CancellationToken ct)
	{
		string routingKey;
		BasicProperties properties;
		try
		{
			// Templates resolve before any broker contact, so a FormatException gives NotSent
			// without opening a connection.
			routingKey = IntegrationTemplate.Resolve(_routingKey, item.ModelValues);
			properties = new BasicProperties
			{
				ContentType = Sql.StringTable.Text205(),
				ContentEncoding = Sql.StringTable.StoredText587(),
				MessageId = item.DeliveryId,
				DeliveryMode = _persistent ? DeliveryModes.Persistent : DeliveryModes.Transient,
				Headers = new Dictionary<string, object?>()
			};
			// Names are trimmed, so two headers that differ only in surrounding spaces collapse to
			// one, with the later value winning.
			foreach (var header in BrokerDestinationFactory.GetNamedHeaders(_config))
				properties.Headers[header.Name.Trim()] = IntegrationTemplate.Resolve(header.Value, item.ModelValues);
		}
		catch (FormatException ex)
		{
			return DeliveryResult.NotSent(ex.Message);
		}

		IChannel channel;
		try
		{
			// Nothing has been published yet, so failures here are NotSent. The same
			// OperationInterruptedException after publishing gives Unknown.
			channel = await EnsureChannelAsync(ct).ConfigureAwait(false);
		}
		catch (BrokerUnreachableException ex)
		{
			return DeliveryResult.NotSent(Localizer.T(Sql.StringTable.StoredText588(), Flat(ex)));
		}
		catch (OperationInterruptedException ex)
		{
			return DeliveryResult.NotSent(Localizer.T(Sql.StringTable.StoredText589(),
				ex.ShutdownReason?.ReplyText ?? ex.Message));
		}

		// Fires on caller cancellation or after _timeout. The filter on the cancellation catch
		// below tells the two apart, so caller cancellation propagates.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(_timeout);
		try
		{
			// Because mandatory is true, a message the broker cannot route comes back as a
			// PublishException with IsReturn set.
			await channel.BasicPublishAsync(_exchange, routingKey, mandatory: true,
				properties, item.Payload, timeout.Token).ConfigureAwait(false);
			return DeliveryResult.Confirmed(Sql.StringTable.StoredText590());
		}
		catch (PublishException ex) when (ex.IsReturn)
		{
			return DeliveryResult.Rejected(
				Localizer.T(Sql.StringTable.StoredText591(), routingKey, _exchange.Length == 0 ? Sql.StringTable.Text282() : _exchange));
		}
		catch (PublishException)
		{
			// A PublishException that is not a return is a broker nack.
			return DeliveryResult.Rejected(Localizer.T(Sql.StringTable.StoredText592()));
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			// The confirmation deadline elapsed. The broker may already hold the
			// message, so this is Unknown (surfaced for reconciliation), never the
			// confirmed "definitely not sent" for an unacknowledged publish.
			return DeliveryResult.Unknown(Localizer.T(Sql.StringTable.StoredText593()));
		}
		catch (AlreadyClosedException ex)
		{
			// The channel or connection closed mid-publish, so the broker may hold the message.
			return DeliveryResult.Unknown(Localizer.T(Sql.StringTable.StoredText594(), ex.ShutdownReason?.ReplyText ?? ex.Message));
		}
		catch (OperationInterruptedException ex)
		{
			return DeliveryResult.Unknown(Localizer.T(Sql.StringTable.StoredText595(),
				ex.ShutdownReason?.ReplyText ?? ex.Message));
		}
		catch (IOException ex)
		{
			// A socket failure during publish has the same uncertainty as a closed channel.
			return DeliveryResult.Unknown(Localizer.T(Sql.StringTable.StoredText596(), ex.Message));
		}
	}

	// Shutdown can race the client's own I/O teardown; an orphaned channel dies
	// with its connection, so disposal failures are non-actionable.
	public async ValueTask DisposeAsync()
	{
		try
		{
			// The channel is closed before the connection that owns it.
			if (_channel is not null)
				await _channel.DisposeAsync().ConfigureAwait(false);
			if (_connection is not null)
				await _connection.DisposeAsync().ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is IOException or AlreadyClosedException
									   or OperationInterruptedException)
		{
		}
	}

	/// <summary>
	/// Walks to the innermost exception: for a wrapper around a socket error, the socket error's
	/// message is returned.
	/// </summary>
	private static string Flat(Exception ex)
	{
		while (ex.InnerException is not null)
			ex = ex.InnerException;
		return ex.Message;
	}
}
