/*
 * Init-only record for a named command from an issuer to a target, with string arguments, an
 * expiry and a required permission.
 */
using CalvoVan.Core.Enums;

namespace CalvoVan.Core.Models;

public sealed record Command
{
    public required Guid CommandId { get; init; }
    public required string Issuer { get; init; }
    public required string Target { get; init; }
    public required string Name { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public IReadOnlyDictionary<string, string> Arguments { get; init; } =
        new Dictionary<string, string>();
    public required string RequiredPermission { get; init; }
    /// <summary>
    /// New commands start Pending unless State is set.
    /// </summary>
    public CommandState State { get; init; } = CommandState.Pending;
}
