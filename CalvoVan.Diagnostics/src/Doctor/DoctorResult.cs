/*
 * Immutable records for a diagnostic run's outcome: an ordered list of named steps, each with
 * status and details, plus overall severity, summary and elapsed milliseconds.
 */
using CalvoVan.Core.Enums;

namespace CalvoVan.Diagnostics.Doctor;

public sealed record DoctorStep(
    int Order,
    string Name,
    DoctorStepStatus Status,
    string Details);

public sealed record DoctorResult
{
    public required IReadOnlyList<DoctorStep> Steps { get; init; }

    public required Severity Severity { get; init; }

    public required string Summary { get; init; }

    public required double TotalMs { get; init; }
}
