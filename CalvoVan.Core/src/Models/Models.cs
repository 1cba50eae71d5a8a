/*
 * Holds a node's identity record and turns server text typed by a user into the telemetry
 * WebSocket address.
 */
namespace CalvoVan.Core.Models;

public sealed record NodeIdentity
{
    public required Guid NodeId { get; init; }
    public required string Hostname { get; init; }
    public required string AgentVersion { get; init; }
    public required string OperatingSystem { get; init; }
    public DateTimeOffset FirstSeenUtc { get; init; }
    public DateTimeOffset? LastSeenUtc { get; init; }
}

public static class ServerAddress
{
    public static Uri Parse(string input)
    {
        input = input.Trim();
        bool hasScheme = input.Contains("://");
        if (!hasScheme) input = "https://" + input;
        // A bare host gets an https prefix for parsing. Credentials, a query, a fragment or any
        // scheme other than https or wss raise ArgumentException.
        if (!Uri.TryCreate(input, UriKind.Absolute, out Uri? address) || string.IsNullOrWhiteSpace(address.Host) || address.Scheme is not ("https" or "wss") || address.UserInfo.Length > 0 || address.Query.Length > 0 || address.Fragment.Length > 0)
            throw new ArgumentException("Введите IP или домен[:порт]. Для полного URL используйте HTTPS или WSS.");
        string authority = input[(input.IndexOf("://", StringComparison.Ordinal) + 3)..].Split('/')[0];
        bool explicitPort = System.Text.RegularExpressions.Regex.IsMatch(authority, @":\d+$");
        return new UriBuilder(address) { Scheme = "wss", Port = explicitPort ? address.Port : hasScheme ? 443 : 5443, Path = "/telemetry" }.Uri;
    }
}
