/*
 * Declares the administrator roles; a session takes its role from the account when issued and
 * again on revalidation.
 */
namespace CalvoVan.Security.Authorization;

public enum SecurityRole
{
    SuperAdmin,
    SecurityAdmin,
    NetworkAdmin,
    Helpdesk,
    Auditor,
    ReadOnly
}
