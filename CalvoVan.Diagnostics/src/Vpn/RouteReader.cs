/*
 * Runs a PowerShell query for the routing table and turns its JSON text into RouteEntry records.
 * ReadAsync builds the script, starts a hidden PowerShell process, reads its standard output to
 * the end, waits for it to exit, and then hands the text to Parse. Parse accepts either a JSON
 * array or a single object, because ConvertTo-Json emits a bare object when only one route comes
 * through the pipeline.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace CalvoVan.Diagnostics.Vpn;

/// <summary>Reads the OS routing table so split-tunnel exceptions can be shown to the user.</summary>
public static class RouteReader
{
    /// <summary>Parses Get-NetRoute JSON (single object or array) into route entries.</summary>
    public static IReadOnlyList<RouteEntry> Parse(string json)
    {
        // Empty output, such as when no routes matched, gives an empty list instead of a JSON
        // parse error.
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<RouteEntry>();

        using var document = JsonDocument.Parse(json);
        var elements = document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().ToList()
            : [document.RootElement];

        var routes = new List<RouteEntry>();
        foreach (var element in elements)
        {
            // A route with no destination prefix is skipped, because IsIpv6 and all the prefix
            // matching depend on it.
            var prefix = element.TryGetProperty("DestinationPrefix", out var p) ? p.GetString() : null;
            if (string.IsNullOrWhiteSpace(prefix))
                continue;

            var alias = element.TryGetProperty("InterfaceAlias", out var a) ? a.GetString() ?? string.Empty : string.Empty;
            var nextHop = element.TryGetProperty("NextHop", out var h) ? h.GetString() ?? string.Empty : string.Empty;
            // A metric that is missing or not a number counts as 0.
            var metric = element.TryGetProperty("RouteMetric", out var rm) && rm.ValueKind == JsonValueKind.Number
                ? rm.GetInt32() : 0;
            var ifMetric = element.TryGetProperty("InterfaceMetric", out var im) && im.ValueKind == JsonValueKind.Number
                ? im.GetInt32() : 0;

            // The stored metric is the sum of route and interface metrics; for example, 0 + 25
            // gives 25, so routes are compared by their effective cost.
            routes.Add(new RouteEntry(prefix, alias, nextHop, metric + ifMetric));
        }

        return routes;
    }

    /// <summary>Reads the current routing table via PowerShell (off the UI thread).</summary>
    public static async Task<IReadOnlyList<RouteEntry>> ReadAsync(CancellationToken cancellationToken = default)
    {
        var script = "Get-NetRoute -ErrorAction SilentlyContinue | "
                     + "Where-Object { $_.DestinationPrefix -ne '255.255.255.255/32' } | "
                     + "Select-Object DestinationPrefix,InterfaceAlias,NextHop,RouteMetric,InterfaceMetric | "
                     + "ConvertTo-Json -Compress";
        // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode produces,
        // so the pipes, braces and quotes need no command-line escaping.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

        var startInfo = new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -EncodedCommand {encoded}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Unable to start PowerShell.");
        // Cancelling kills PowerShell so the pending read and wait can end.
        using var stop = cancellationToken.Register(process.Kill);
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        return Parse(output);
    }
}
