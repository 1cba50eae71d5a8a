using CalvoVan.Security.Authorization;

namespace CalvoVan.Security.Accounts;

/// <summary>An administrator in the directory, as sessions see it.</summary>
public sealed record UserAccount(string Name, string DisplayName, SecurityRole Role, bool Disabled = false);
