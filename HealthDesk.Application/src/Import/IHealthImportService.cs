/*
 * Declares three asynchronous import operations, each reporting progress through IProgress of
 * HealthImportProgress and returning its own result type.
 */
namespace HealthDesk.Application.Import;

public interface IHealthImportService
{
    Task<HealthImportResult> ImportAsync(
        string sourcePath,
        IProgress<HealthImportProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ImportAsync, both the source path and the progress reporter are optional here and in
    /// the repair call, defaulting to null.
    /// </summary>
    Task<EcgImportResult> ImportEcgAsync(
        string? sourcePath = null,
        IProgress<HealthImportProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<WorkoutRepairResult> RepairWorkoutDetailsAsync(
        string? sourcePath = null,
        IProgress<HealthImportProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
