using System.Runtime.CompilerServices;
using DorvaRo.Infrastructure.Services;

namespace DorvaRo.Tests;

/// <summary>
/// Mono makes the current user's protection key (~/.config/.mono/keypairs) on first use. Tests that run
/// in parallel, and the DorvaRo.exe processes they start, would each make their own at the same moment
/// and overwrite one another, so the key is made once, when the test assembly loads.
/// </summary>
internal static class MonoKeyStore
{
    [ModuleInitializer]
    internal static void MakeKeyOnce() => SecretProtector.Protect("key");
}
