/*
 * Private enums nested in the analytics service, for choosing how trend values combine and for
 * labelling sleep stages.
 */
using HealthDesk.Application.Analytics;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    private enum TrendAggregation
    {
        Average,
        Sum
    }

    private enum SleepStage
    {
        /// <summary>
        /// Unknown has value zero, so a default or unset stage reads as Unknown.
        /// </summary>
        Unknown,
        InBed,
        Asleep,
        Awake,
        Core,
        Deep,
        Rem
    }
}
