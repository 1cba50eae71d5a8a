/*
 * Estimates the path MTU to a host by binary-searching ICMP echo payload sizes sent with the
 * don't-fragment flag set. A host name is first replaced by its first DNS address. Each probe then
 * halves the remaining range, and the largest answered payload, plus a header allowance, is
 * returned as a Result.
 */
using System.Net;
using System.Net.NetworkInformation;
using CalvoVan.Core.Results;

namespace CalvoVan.Diagnostics.Mtu;

public sealed record MtuDiagnosticResult
{
    public required string Target { get; init; }
    public required int MaximumPayloadBytes { get; init; }
    public required int EstimatedMtu { get; init; }
}

public sealed class MtuDiagnosticService
{
    public async Task<Result<MtuDiagnosticResult>> CheckAsync(
        string target,
        int minimumPayload = 576,
        int maximumPayload = 1472,
        CancellationToken cancellationToken = default)
    {
        // A literal address is probed as given and anything else goes through DNS. An empty answer
        // makes First throw, which ends in the unresolved failure.
        if (!IPAddress.TryParse(target, out _))
        {
            try
            {
                var addresses = await System.Net.Dns.GetHostAddressesAsync(target, cancellationToken)
                    .ConfigureAwait(false);
                target = addresses.First().ToString();
            }
#pragma warning disable CA1031
            catch (Exception exception)
#pragma warning restore CA1031
            {
                return Result<MtuDiagnosticResult>.Failure("MTU_TARGET_UNRESOLVED", exception.Message);
            }
        }

        using var ping = new global::System.Net.NetworkInformation.Ping();
        var low = minimumPayload;
        var high = maximumPayload;
        int? best = null;

        while (low <= high)
        {
            // The midpoint is low plus half the gap, so with the defaults the first probe is 576 +
            // 896 / 2 = 1024 bytes.
            var candidate = low + ((high - low) / 2);
            try
            {
                var reply = await ping.SendPingAsync(
                    target,
                    2000,
                    new byte[candidate],
                    new PingOptions(64, dontFragment: true)).WaitAsync(cancellationToken).ConfigureAwait(false);

                // The search assumes that sizes below an answered one also pass. Success raises
                // the floor, while any other status or a thrown probe lowers the ceiling.
                if (reply.Status == IPStatus.Success)
                {
                    best = candidate;
                    low = candidate + 1;
                }
                else
                {
                    high = candidate - 1;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Result<MtuDiagnosticResult>.Failure("MTU_CANCELLED", "The MTU check was cancelled.");
            }
#pragma warning disable CA1031
            catch (Exception)
#pragma warning restore CA1031
            {
                high = candidate - 1;
            }
        }

        if (best is null)
            return Result<MtuDiagnosticResult>.Failure("MTU_NO_REPLY", $"{target} answered none of the probes.");

        return Result<MtuDiagnosticResult>.Success(new MtuDiagnosticResult
        {
            Target = target,
            MaximumPayloadBytes = best.Value,
            EstimatedMtu = best.Value + 28
        });
    }
}
