/*
 * One worksheet: its name and its rows of cell values, first row first.
 */
namespace HealthDesk.Infrastructure.Reporting;

internal sealed record XlsxSheet(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows);
