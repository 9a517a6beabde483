using DorvaRo.Domain.Entities;

namespace DorvaRo.Domain.Interfaces;

/// <summary>Builds the destination of a delivery operation, with its secrets already unprotected.</summary>
public interface IIntegrationDestinationFactory
{
    /// <summary>The option map this destination asks in the Destinations tab, headers included so SOAP has the
    /// tab's SoapAction row.</summary>
    IReadOnlyList<DestinationField> Describe(IntegrationDestinationKind kind);

    /// <summary>Validates the destination options before it is saved.</summary>
    IReadOnlyList<string> Validate(IntegrationDestination destination);

    /// <summary>
    /// Secrets arrive already unprotected and apart from the destination, whose secret settings
    /// stay protected at rest.
    /// </summary>
    IIntegrationDestination Create(IntegrationDestination destination,
        IReadOnlyDictionary<string, string> secrets);
}
