/*
 * Turns a stored integration destination into a broker driver and keeps the per-kind field rules
 * in one place. Describe gives the field list for a kind, Validate gathers readable problem
 * messages without throwing, and Create builds the driver for Kafka, Redpanda, RabbitMQ or Pulsar.
 * Create does not run Validate itself and throws only for an unknown kind. The internal static
 * helpers read secrets, filter headers and probe a TCP endpoint, optionally finishing a TLS
 * handshake.
 */
using BrokerDestinations;
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;

namespace DorvaRo.Infrastructure.Integration
{
    /// <summary>DPAPI under the current user: unreadable to other accounts.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class DpapiIntegrationSecrets : IIntegrationSecrets
    {
        /// <summary>
        /// Both Protect and Unprotect must pass the same entropy, so changing this value makes
        /// every previously stored secret undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("dorvaro.integration.secrets");

        /// <summary>
        /// Null or empty input maps to an empty string instead of an encrypted blob; otherwise the
        /// UTF-8 bytes are encrypted and returned as Base64 text for storage.
        /// </summary>
        public string Protect(string plainText)
        {
            return string.IsNullOrEmpty(plainText)
                ? ""
                : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(plainText), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Reverses Protect, and an empty stored value comes back as an empty string; text that is
        /// not valid Base64, or that was protected by another user, makes the framework calls
        /// throw.
        /// </summary>
        public string Unprotect(string stored)
        {
            return string.IsNullOrEmpty(stored)
                ? ""
                : System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(stored), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
    }

    /// <summary>
    /// Builds and validates the destination drivers. The one place that knows which
    /// fields each kind requires, so the app never has to.
    /// </summary>
    public sealed class BrokerDestinationFactory : IIntegrationDestinationFactory
    {
        public IReadOnlyList<DestinationField> Describe(IntegrationDestinationKind kind)
        {
            // Kafka and Redpanda share one field set; an unknown kind yields an empty list here,
            // whereas Create throws for it.
            switch (kind)
            {
                case IntegrationDestinationKind.Kafka:
                case IntegrationDestinationKind.Redpanda: return KafkaDestination.Fields;
                case IntegrationDestinationKind.RabbitMq: return RabbitMqDestination.Fields;
                case IntegrationDestinationKind.Pulsar: return PulsarDestination.Fields;
                default: return Array.Empty<DestinationField>();
            }
        }

        /// <summary>
        /// Returns every problem found rather than stopping at the first; an empty list means the
        /// destination passed.
        /// </summary>
        public IReadOnlyList<string> Validate(IntegrationDestination destination)
        {
            var p = new List<string>();

            // A missing key reads as an empty string, so absent and blank are treated alike, but a
            // value of only spaces counts as present.
            void Required(string key, string problem)
            {
                if (destination.Get(key, "").Length == 0) p.Add(problem);
            }

            switch (destination.Kind)
            {
                case IntegrationDestinationKind.Kafka:
                case IntegrationDestinationKind.Redpanda:
                    Required("address", Localizer.T("integration.conn.address", destination.Kind));
                    Required("topic", Localizer.T("integration.conn.topic", destination.Kind));
                    if (destination.Get("address", "").StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        Required("certificate", Localizer.T("integration.val.brokerAddress", destination.Kind));
                    break;

                case IntegrationDestinationKind.RabbitMq:
                    Required("url", Localizer.T("integration.conn.url"));
                    Required("exchange", Localizer.T("integration.conn.exchange"));
                    break;

                case IntegrationDestinationKind.Pulsar:
                    // The service URL must parse as an absolute URI with an http or https scheme;
                    // any other scheme, or a relative path, adds the message.
                    bool urlOk = Uri.TryCreate(destination.Get("serviceUrl", ""), UriKind.Absolute, out var u)
                                 && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
                    if (!urlOk) p.Add(Localizer.T("integration.val.webhookUrl"));
                    Required("topic", Localizer.T("integration.conn.secret"));
                    break;

                default:
                    p.Add(Localizer.T("integration.val.unknownKind", destination.Kind));
                    break;
            }

            // A header with a value and no name is almost certainly a mistake.
            foreach (var h in destination.Headers.Where(h => h.Name.Trim().Length == 0 && h.Value.Trim().Length > 0))
                p.Add(Localizer.T("integration.val.headerName", destination.Kind, h.Value));

            return p;
        }

        public IIntegrationDestination Create(IntegrationDestination destination, IReadOnlyDictionary<string, string> secrets)
        {
            return destination.Kind switch
            {
                IntegrationDestinationKind.Kafka => new KafkaDestination(destination, secrets),
                IntegrationDestinationKind.Redpanda => new KafkaDestination(destination, secrets),
                IntegrationDestinationKind.RabbitMq => new RabbitMqDestination(destination, secrets),
                IntegrationDestinationKind.Pulsar => new PulsarDestination(destination, secrets),
                _ => throw new InvalidOperationException(Localizer.T("integration.val.unknownKind", destination.Kind)),
            };
        }

        /// <summary>
        /// A missing key gives an empty string, so callers never have to handle an absent entry.
        /// </summary>
        internal static string GetValueOrEmpty(IReadOnlyDictionary<string, string> secrets, string key)
        {
            return secrets.TryGetValue(key, out var v) ? v : "";
        }

        /// <summary>The headers a connector should send: only the ones that name something.</summary>
        internal static IEnumerable<IntegrationNameValue> GetNamedHeaders(IntegrationDestination d)
        {
            // Whitespace-only names count as unnamed, which matches the check Validate applies.
            return d.Headers.Where(h => h.Name.Trim().Length > 0);
        }

        internal static async System.Threading.Tasks.Task ConnectAsync(string host, int port, bool tls, System.Threading.CancellationToken ct)
        {
            using var client = new TcpClient();
            // Linking to the caller's token means whichever comes first, caller cancellation or
            // the 15-second limit, ends both the connect and the handshake.
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));

            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);

            if (tls)
            {
                // Finishing the handshake is the point.
                using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
                // This AuthenticateAsClientAsync overload takes no token, so WaitAsync applies the
                // timeout; the host doubles as the name the server certificate is validated
                // against.
                await ssl.AuthenticateAsClientAsync(host).WaitAsync(timeout.Token).ConfigureAwait(false);
            }
        }
    }
}
