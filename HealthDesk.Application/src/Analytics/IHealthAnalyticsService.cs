/*
 * Declares the asynchronous analytics queries, one per health area, each returning its own domain
 * analysis type and accepting a cancellation token.
 */
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Application.Analytics;

public interface IHealthAnalyticsService
{
    /// <summary>
    /// The period is optional and defaults to null. Heart, sleep, body, vitals, mobility and
    /// recovery take the same optional-period shape.
    /// </summary>
    Task<ActivityAnalysis> GetActivityAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Training is the only query that also takes an optional activity type string, which is null
    /// by default.
    /// </summary>
    Task<TrainingAnalysis> GetTrainingAsync(
        AnalysisPeriod? period = null,
        string? activityType = null,
        CancellationToken cancellationToken = default);

    Task<HeartAnalysis> GetHeartAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default);

    Task<SleepAnalysis> GetSleepAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default);

    Task<BodyAnalysis> GetBodyAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default);

    Task<VitalsAnalysis> GetVitalsAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default);

    Task<MobilityAnalysis> GetMobilityAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default);

    Task<RecoveryAnalysis> GetRecoveryAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Data quality and the ECG overview take no period argument.
    /// </summary>
    Task<DataQualityAnalysis> GetDataQualityAsync(CancellationToken cancellationToken = default);

    Task UpdateSourcePreferencesAsync(
        IReadOnlyList<SourcePreferenceUpdate> preferences,
        CancellationToken cancellationToken = default);

    Task<EcgAnalysis> GetEcgAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Detail lookups, for both ECG recordings and workouts, are keyed by a long identifier.
    /// </summary>
    Task<EcgRecordingDetails> GetEcgDetailsAsync(long recordingId, CancellationToken cancellationToken = default);

    Task<WorkoutDetails> GetWorkoutDetailsAsync(long workoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the only synchronous member here, and it returns nothing.
    /// </summary>
    void InvalidateCaches();
}
