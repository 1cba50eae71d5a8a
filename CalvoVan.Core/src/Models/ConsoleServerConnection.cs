/*
 * Turns user input into a server base address and checks TLS server certificates against one
 * supplied CA: ReadAuthority loads and vets the CA from PEM, and Validate then uses it as the only
 * trust root.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CalvoVan.Core.Models;

public static class ConsoleServerConnection
{
    public static Uri Parse(string input)
    {
        input = input.Trim();
        if (Uri.TryCreate(input, UriKind.Absolute, out var uri) && uri.Scheme == "http")
        {
            // Plain HTTP is accepted only for a loopback host with no credentials, query or
            // fragment.
            if (!uri.IsLoopback || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            {
                throw new ArgumentException("HTTP разрешён только для локального сервера. Используйте HTTPS.");
            }
            return new UriBuilder(uri) { Path = "/" }.Uri;
        }
        // Any other input goes through ServerAddress.Parse and is forced to HTTPS with the path
        // reset to root.
        return new UriBuilder(ServerAddress.Parse(input)) { Scheme = Uri.UriSchemeHttps, Path = "/" }.Uri;
    }

    public static X509Certificate2 ReadAuthority(string pem)
    {
        var certificate = X509Certificate2.CreateFromPem(pem);
        // Rejects a certificate lacking a CA basic constraint or outside its validity window,
        // disposing it before throwing.
        if (!certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority)
            || DateTime.UtcNow < certificate.NotBefore.ToUniversalTime()
            || DateTime.UtcNow > certificate.NotAfter.ToUniversalTime())
        {
            certificate.Dispose();
            throw new CryptographicException("CA сервера недействителен или срок его действия истёк.");
        }
        return certificate;
    }

    public static bool Validate(X509Certificate2? certificate, X509Certificate2 ca, SslPolicyErrors errors)
    {
        // Missing certificates and name mismatches fail at once; chain errors reported by the
        // platform are not consulted, because the chain is rebuilt below against the supplied CA.
        if (certificate is null || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
        {
            return false;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Requires the TLS server-authentication extended key usage.
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
        chain.ChainPolicy.DisableCertificateDownloads = true;
        return chain.Build(certificate);
    }
}
