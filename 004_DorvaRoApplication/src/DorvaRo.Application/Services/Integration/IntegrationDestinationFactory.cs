/*
 * Creates, describes and validates integration destinations by kind. Six kinds are handled here,
 * and every other kind goes to an optional broker factory. The two database kinds resolve a
 * connection profile from the profile repository and get a provider chosen by that profile's type.
 * All three dependencies are optional constructor arguments, so a missing one only causes a
 * failure when a kind that needs it is used.
 */
using DorvaRo.Domain.Entities;
using DorvaRo.Domain.Interfaces;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

public sealed class IntegrationDestinationFactory : IIntegrationDestinationFactory
{
    /// <summary>
    /// Receives every kind outside the six handled here; when null, those kinds throw
    /// IntegrationConfigException.
    /// </summary>
    private readonly IIntegrationDestinationFactory? _brokers;
    private readonly IProfileRepository? _profiles;
    private readonly IProviderFactory? _providers;

    public IntegrationDestinationFactory(
        IIntegrationDestinationFactory? brokers = null,
        IProfileRepository? profiles = null,
        IProviderFactory? providers = null)
    {
        _brokers = brokers;
        _profiles = profiles;
        _providers = providers;
    }

    /// <summary>
    /// Returns null, rather than throwing, when there is no repository or the destination's profile
    /// id is empty.
    /// </summary>
    private ConnectionProfile? ProfileFor(IntegrationDestination e)
    {
        if (_profiles == null || e.Get(WellKnown.Keys.ConnectionProfileId) == "")
        {
            return null;
        }
        // Fetches all profiles on the thread pool and blocks until they arrive, so the caller's
        // synchronization context is not needed to resume. The full list is fetched again on each
        // call, and the match uses both name and id.
        return ProfileLookup.TryResolve(System.Threading.Tasks.Task.Run(
            () => this.GetAllProfiles()).GetAwaiter().GetResult(),
            e.Get(WellKnown.Keys.ConnectionProfileName),
            e.Get(WellKnown.Keys.ConnectionProfileId));
    }

    public IReadOnlyList<DestinationField> Describe(IntegrationDestinationKind kind) => kind switch
    {
        IntegrationDestinationKind.Rest => RestDestination.Fields,
        IntegrationDestinationKind.Soap => SoapDestination.Fields,
        IntegrationDestinationKind.Grpc => GrpcDestination.Fields,
        IntegrationDestinationKind.DatabaseProcedure => DatabaseProcedureDestination.Fields,
        IntegrationDestinationKind.DatabaseTable => DatabaseTableDestination.Fields,
        IntegrationDestinationKind.File => FileDestination.Fields,
        _ => GetBroker(kind).Describe(kind)
    };

    /// <summary>
    /// The database kinds receive the resolved profile or null. A profile that cannot be resolved
    /// is passed on here instead of raising an error as Create does.
    /// </summary>
    public IReadOnlyList<string> Validate(IntegrationDestination destination) => destination.Kind switch
    {
        IntegrationDestinationKind.Rest => RestDestination.Validate(destination),
        IntegrationDestinationKind.Soap => SoapDestination.Validate(destination),
        IntegrationDestinationKind.Grpc => GrpcDestination.Validate(destination),
        IntegrationDestinationKind.DatabaseProcedure => DatabaseProcedureDestination.Validate(destination, ProfileFor(destination)),
        IntegrationDestinationKind.DatabaseTable => DatabaseTableDestination.Validate(destination, ProfileFor(destination)),
        IntegrationDestinationKind.File => FileDestination.Validate(destination),
        _ => GetBroker(destination.Kind).Validate(destination)
    };

    /// <summary>
    /// Only Rest, Soap, Grpc and broker kinds receive the secrets; the database and File
    /// destinations are built without them.
    /// </summary>
    public IIntegrationDestination Create(
        IntegrationDestination destination,
        IReadOnlyDictionary<string, string> secrets) => destination.Kind switch
    {
        IntegrationDestinationKind.Rest => new RestDestination(destination, secrets),
        IntegrationDestinationKind.Soap => new SoapDestination(destination, secrets),
        IntegrationDestinationKind.Grpc => new GrpcDestination(destination, secrets),
        IntegrationDestinationKind.DatabaseProcedure => CreateDatabaseProcedure(destination),
        IntegrationDestinationKind.DatabaseTable => CreateDatabaseTable(destination),
        IntegrationDestinationKind.File => new FileDestination(destination),
        _ => GetBroker(destination.Kind).Create(destination, secrets)
    };

    /// <summary>
    /// The provider factory is checked before the profile. When both are missing, the
    /// provider-factory error is the one reported.
    /// </summary>
    private DatabaseProcedureDestination CreateDatabaseProcedure(IntegrationDestination destination)
    {
        if (_providers == null)
        {
            throw new IntegrationConfigException(Localizer.T("The database destinations need a provider factory -- the destination classes were constructed without one."));
        }
        // The message names only the id, even though the lookup also matched on the profile name.
        ConnectionProfile profile = ProfileFor(destination)
            ?? throw new IntegrationConfigException(Localizer.T("Could not resolve the Connection Profile '{0}' for the destination.", destination.Get(WellKnown.Keys.ConnectionProfileId)));
        return new DatabaseProcedureDestination(destination, profile, _providers.GetProvider(profile.Type));
    }

    private DatabaseTableDestination CreateDatabaseTable(IntegrationDestination destination)
    {
        if (_providers == null)
        {
            throw new IntegrationConfigException(Localizer.T("The database table destination needs a provider factory -- the destination classes were constructed without one."));
        }
        ConnectionProfile profile = ProfileFor(destination)
            ?? throw new IntegrationConfigException(Localizer.T("Could not resolve the Connection Profile '{0}' for the destination.", destination.Get(WellKnown.Keys.ConnectionProfileId)));
        return new DatabaseTableDestination(destination, profile, _providers.GetProvider(profile.Type));
    }

    /// <summary>
    /// Any kind not listed in the switches resolves to the broker, whether or not the broker
    /// supports it.
    /// </summary>
    private IIntegrationDestinationFactory GetBroker(IntegrationDestinationKind kind)
        => _brokers
           ?? throw new IntegrationConfigException(Localizer.T("A '{0}' destination needs the Messaging module, which was not loaded.", kind));

    private Task<List<ConnectionProfile>> GetAllProfiles()
    {
        // The null-forgiving operator relies on ProfileFor checking _profiles before this is
        // called.
        return _profiles!.GetAllAsync();
    }
}
