namespace CalvoVan.Diagnostics.Doctor;

/// <summary>Targets of the doctor's own probes; runs point them at this machine.</summary>
/// <param name="GatewayPingTarget">Pinged in place of the adapter's gateway when set.</param>
/// <param name="DnsHost">Host the DNS step resolves.</param>
/// <param name="HttpsUrl">URL the HTTPS step fetches.</param>
public sealed record NetworkDoctorProbes(
    string? GatewayPingTarget = null,
    string DnsHost = "example.com",
    string HttpsUrl = "https://www.gstatic.com/generate_204");
