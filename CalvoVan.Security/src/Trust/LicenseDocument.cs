namespace CalvoVan.Security.Trust;

/// <summary>What a license grants: to whom, how many nodes, for which period and with which features.</summary>
public sealed record LicenseDocument(
    string Customer,
    int MaxNodes,
    DateTimeOffset ValidFrom,
    DateTimeOffset ValidTo,
    IReadOnlyList<string> Features);
