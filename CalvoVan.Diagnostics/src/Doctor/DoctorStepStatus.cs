/*
 * Outcome of one doctor step; severity treats Fail as error and Info as warning.
 */
using CalvoVan.Core.Enums;

namespace CalvoVan.Diagnostics.Doctor;

public enum DoctorStepStatus
{
    Pending,
    Pass,
    Fail,
    Skip,
    Info
}
