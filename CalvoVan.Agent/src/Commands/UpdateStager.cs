/*
 * Downloads an update package named by "url=…;sha256=…;version=…;signature=…" arguments and stages
 * it without running it. The body is streamed into a fixed temporary file while being hashed and
 * counted, and the result is compared with the expected digest. When a public key is configured, a
 * signature over the version and that digest is also checked. Only then is the file moved to a
 * uniquely named .msi and pending-update.json written to point at it, so the manifest is the last
 * thing produced. HTTP, I/O, JSON, cancellation and crypto failures come back as (false, message)
 * instead of escaping.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CalvoVan.Security.Trust;

namespace CalvoVan.Agent.Commands;

/// <summary>
/// Downloads the installer package, checks it against the expected SHA-256
/// (and its signature, when an update key is set) and records a pending
/// upgrade manifest. It never runs the package; the manifest is what each
/// consumer checks before using a staged file.
/// </summary>
public sealed class UpdateStager
{
    private readonly string _directory;
    private readonly HttpClient _http;
    /// <summary>
    /// Size cap checked against the declared Content-Length before reading and against the running
    /// byte count while reading; the default is 200 × 1024 × 1024 = 209,715,200 bytes.
    /// </summary>
    private readonly long _maxBytes;
    /// <summary>
    /// When true, plain http URLs are also accepted; https is accepted either way.
    /// </summary>
    private readonly bool _allowInsecure;
    /// <summary>
    /// When null, the signature step is skipped and the SHA-256 alone decides whether the package
    /// is staged.
    /// </summary>
    private readonly string? _publicKeyPem;

    public UpdateStager(string directory, HttpClient? http = null, long maxBytes = 200 * 1024 * 1024,
                        bool allowInsecure = false, string? publicKeyPem = null)
    {
        _directory = directory;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _maxBytes = maxBytes;
        _allowInsecure = allowInsecure;
        _publicKeyPem = publicKeyPem;
    }

    /// <summary>Where a staged update's manifest lives; its presence is the
    /// pending-update cue for responses and status reports.</summary>
    public string ManifestPath => Path.Combine(_directory, "pending-update.json");

    /// <returns>(success, message) — a failure leaves no pending manifest
    /// behind.</returns>
    public async Task<(bool Success, string Message)> StageAsync(string? arguments,
                                                                 CancellationToken cancellationToken = default)
    {
        var args = CommandArgs.Parse(arguments);
        // Get returns null for an empty value, so a bare "url=" counts as missing.
        if (args.Get("url") is not { Length: > 0 } url)
            return (false, "No package URL was provided.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var packageUri)
            || !(packageUri.Scheme == Uri.UriSchemeHttps
                 || (_allowInsecure && packageUri.Scheme == Uri.UriSchemeHttp)))
            return (false, "The package URL must be an absolute HTTPS address.");
        var sha256 = args.Get("sha256");
        if (sha256 is null)
            return (false, "No package SHA-256 was provided.");
        // A SHA-256 digest is 32 bytes, so 64 hex characters; letter case is free because the
        // later comparison ignores case.
        if (sha256.Length != 64 || sha256.Any(c => !Uri.IsHexDigit(c)))
            return (false, "The package SHA-256 is not a valid digest.");
        var version = args.Get("version");

        try
        {
            Directory.CreateDirectory(_directory);
            var inbound = Path.Combine(_directory, "update-download.tmp");
            if (File.Exists(inbound)) File.Delete(inbound); // no stale anchor from an earlier downloader

            long total;
            string actual;
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                       .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A missing Content-Length becomes 0, which skips both the up-front limit and the
                // final length match; the running count still enforces the cap.
                total = response.Content.Headers.ContentLength ?? 0;
                if (total > _maxBytes)
                    return (false, $"The package is {total} bytes; the limit is {_maxBytes}.");

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var file = new FileStream(inbound, FileMode.Create, FileAccess.Write, FileShare.None);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                var received = 0L;
                while (true)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                    if (read == 0) break;
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Hashing the same chunks as they are written makes the digest describe
                    // exactly the bytes on disk without rereading the file.
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    if (received > _maxBytes)
                        return (false, $"The package exceeded the {_maxBytes} byte limit while downloading.");
                }

                // A declared Content-Length must match what actually arrived.
                if (total > 0 && received != total)
                    return (false, $"The package ended at {received} of the declared {total} bytes.");
                actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The stream holds the file with FileShare.None and would stay open until the
                    // using scope ends, so it is closed here before the delete.
                    file.Dispose();
                    File.Delete(inbound);
                    return (false, "The package SHA-256 did not match the manifest.");
                }
            }

            // The signed statement joins the version, or an empty string when unset, with the
            // computed digest; an absent signature is passed as an empty string.
            if (_publicKeyPem is not null
                && !Signing.Verify(Signing.UpdateStatement(version ?? string.Empty, actual), args.Get("signature") ?? string.Empty, _publicKeyPem))
            {
                File.Delete(inbound);
                return (false, "The package signature is not valid for its version and SHA-256.");
            }

            // A new GUID per staging gives each staged package its own file name.
            var staged = Path.Combine(_directory, $"update-{Guid.NewGuid():N}.msi");
            File.Move(inbound, staged, overwrite: true);

            var candidate = new PendingUpdate
            {
                Version = version,
                PackagePath = staged,
                Sha256 = actual
            };

            // Written only after the move succeeds, so a failure at any earlier step writes no
            // manifest.
            await File.WriteAllTextAsync(ManifestPath, JsonSerializer.Serialize(candidate), cancellationToken)
                .ConfigureAwait(false);

            return (true, $"Update staged: {candidate.Version ?? "(version unset)"}, sha256 {candidate.Sha256}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or OperationCanceledException
                                       or CryptographicException)
        {
            return (false, $"Update staging failed: {ex.Message}");
        }
    }
}
