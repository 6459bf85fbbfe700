/*
 * Bit flags for report sections that can be combined with bitwise OR; All sets all eight section
 * bits.
 */
namespace HealthDesk.Domain.Reports;

[Flags]
public enum HealthReportSection
{
    None = 0,
    Activity = 1 << 0,
    Training = 1 << 1,
    Heart = 1 << 2,
    Sleep = 1 << 3,
    Body = 1 << 4,
    Vitals = 1 << 5,
    Mobility = 1 << 6,
    Recovery = 1 << 7,
    All = Activity | Training | Heart | Sleep | Body | Vitals | Mobility | Recovery
}
