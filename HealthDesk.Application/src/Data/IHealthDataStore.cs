/*
 * Store-level operations cover initialization, dashboard statistics, per-type summaries and reset.
 * All of them are asynchronous and cancellable, and the database path is a synchronous read-only
 * property.
 */
using HealthDesk.Domain;

namespace HealthDesk.Application.Data;

public interface IHealthDataStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<DashboardStats> GetDashboardStatsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<HealthTypeSummary>> GetHealthTypesAsync(CancellationToken cancellationToken = default);

    Task ResetAsync(CancellationToken cancellationToken = default);

    string DatabasePath { get; }
}
