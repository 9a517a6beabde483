/*
 * Declares one asynchronous run returning a result, with optional string progress and
 * cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorvaRo.Application.Services;

public interface IReferenceBenchmark
{
    Task<ReferenceBenchmarkResult> RunAsync(ReferenceBenchmarkRequest request, IProgress<string> log = null, CancellationToken ct = default);
}
