using System;

namespace CalvoVan.Security.Trust;

/// <summary>The result of checking a license at a given moment.</summary>
public sealed record LicenseStatus(LicenseState State, LicenseDocument? License, string Message)
{
    /// <summary>Whether the product may be used with this license right now.</summary>
    public bool Usable => State is LicenseState.Valid or LicenseState.ExpiringSoon or LicenseState.Grace;

    public bool AllowsNodes(int count) => Usable && License is not null && count <= License.MaxNodes;

    public bool HasFeature(string feature) => Usable && License?.Features.Contains(feature, StringComparer.OrdinalIgnoreCase) == true;
}
