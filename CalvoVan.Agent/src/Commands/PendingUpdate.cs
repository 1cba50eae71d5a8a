namespace CalvoVan.Agent.Commands;

/// <summary>The manifest of a staged update: what was downloaded, where it lies and its SHA-256.</summary>
public sealed record PendingUpdate
{
    /// <summary>The version the command named, if any.</summary>
    public string? Version { get; init; }

    /// <summary>The staged package.</summary>
    public required string PackagePath { get; init; }

    /// <summary>The package's SHA-256 (lower-case hex), checked when it was staged.</summary>
    public required string Sha256 { get; init; }
}
