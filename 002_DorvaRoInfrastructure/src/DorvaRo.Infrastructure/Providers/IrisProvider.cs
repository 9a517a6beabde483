using DorvaRo.Domain.Entities;

namespace DorvaRo.Infrastructure.Providers;

/// <summary>InterSystems IRIS: the same client and SQL as Caché.</summary>
public sealed class IrisProvider() : CacheProvider(DatabaseType.Iris);
