#pragma warning disable NPG9001 // Npgsql's type-info resolver API is marked experimental.
using Npgsql.Internal;
using Npgsql.Internal.Postgres;

namespace BrokerDestinations;

/// <summary>
/// Registered once with Npgsql's global type mapper by <c>PostgreSqlProvider</c>. It adds no mapping of its
/// own: every type DorvaRo reads resolves through Npgsql's built-in resolvers, and result columns whose type
/// Npgsql cannot read are requested as text by the provider itself.
/// </summary>
public sealed class PgTypeInfoResolverFactory : Npgsql.Internal.PgTypeInfoResolverFactory
{
    public override IPgTypeInfoResolver CreateResolver() => new NoMapping();

    public override IPgTypeInfoResolver? CreateArrayResolver() => null;

    private sealed class NoMapping : IPgTypeInfoResolver
    {
        public PgTypeInfo? GetTypeInfo(Type? type, DataTypeName? dataTypeName, PgSerializerOptions options) => null;
    }
}
