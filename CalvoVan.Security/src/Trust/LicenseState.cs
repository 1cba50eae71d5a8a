/*
 * Declares the named states a license can be in, from Missing through Expired.
 */
namespace CalvoVan.Security.Trust;

public enum LicenseState
{
    Missing,
    Invalid,
    NotYetValid,
    Valid,
    ExpiringSoon,
    Grace,
    Expired
}
