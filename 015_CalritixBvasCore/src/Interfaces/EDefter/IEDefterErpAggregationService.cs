/*
 * Rebuilds aggregated e-Defter data for one company and fiscal year and returns an aggregation
 * result.
 */
using Calritix.Bvas.Core.EDefter;

namespace Calritix.Bvas.Core.Interfaces.EDefter;

public interface IEDefterErpAggregationService
{
    Task<EDefterAggregationResult> RebuildAsync(
        int companyId,
        int fiscalYear,
        CancellationToken ct = default);
}
