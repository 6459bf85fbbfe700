/*
 * Immutable record pairing a report request and its creation time with a current and a previous
 * analysis for each of eight areas: activity, training, heart, sleep, body, vitals, mobility and
 * recovery.
 */
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Domain.Reports;

public sealed record HealthReportSnapshot(
    HealthReportRequest Request,
    DateTimeOffset CreatedAt,
    ActivityAnalysis Activity,
    ActivityAnalysis PreviousActivity,
    TrainingAnalysis Training,
    TrainingAnalysis PreviousTraining,
    HeartAnalysis Heart,
    HeartAnalysis PreviousHeart,
    SleepAnalysis Sleep,
    SleepAnalysis PreviousSleep,
    BodyAnalysis Body,
    BodyAnalysis PreviousBody,
    VitalsAnalysis Vitals,
    VitalsAnalysis PreviousVitals,
    MobilityAnalysis Mobility,
    MobilityAnalysis PreviousMobility,
    RecoveryAnalysis Recovery,
    RecoveryAnalysis PreviousRecovery);
