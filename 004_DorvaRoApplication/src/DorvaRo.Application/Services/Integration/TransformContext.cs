/*
 * Immutable value that pairs a record number with a run identifier.
 */
namespace DorvaRo.Application.Services.Integration;

public readonly record struct TransformContext(long RecordNumber, string RunId);
