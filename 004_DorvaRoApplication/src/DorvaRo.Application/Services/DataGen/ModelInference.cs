/*
 * Pairs per-column generation plans with the number of sampled rows.
 */
using System.Collections.Generic;
using DorvaRo.Domain.Entities;

namespace DorvaRo.Application.Services.DataGen;

public sealed record ModelInference(IReadOnlyList<ColumnGenPlan> Columns, int SampleRowCount);
