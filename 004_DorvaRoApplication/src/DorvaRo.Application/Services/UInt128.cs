namespace DorvaRo.Application.Services;

/// <summary>A 128-bit value (.NET Framework 4.8 has no System.UInt128): the compare service keeps
/// row value hashes in it, compared by value.</summary>
internal readonly record struct UInt128(ulong Upper, ulong Lower);
