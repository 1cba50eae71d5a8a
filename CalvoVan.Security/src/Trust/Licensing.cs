using System;
using System.Text;
using System.Text.Json;

namespace CalvoVan.Security.Trust;

/// <summary>
/// Issues and checks product licenses. A license is a JSON document plus its ECDSA signature
/// and reads as one line of text: <c>base64(json)</c>, a dot, then <c>base64(signature)</c>.
///
/// The signature covers the same bytes that are decoded and parsed, so what is verified is
/// exactly what is read.
///
/// A license whose signature does not match, or which cannot be read, is reported as invalid.
/// </summary>
public static class Licensing
{
    /// <summary>How long an expired license keeps working after its end date.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(14);

    /// <summary>How long before expiry the product starts to mention it.</summary>
    public static readonly TimeSpan WarnBefore = TimeSpan.FromDays(30);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    /// <summary>Sign a license document with the vendor's private key.</summary>
    public static string Issue(LicenseDocument license, string privatePem)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(license, Json);
        return Convert.ToBase64String(bytes) + "." + Signing.Sign(bytes, privatePem);
    }

    /// <summary>Check license text against the product's public key and the current time.</summary>
    public static LicenseStatus Check(string? text, string publicPem, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new LicenseStatus(LicenseState.Missing, null, "No license is installed.");

        var parts = text.Trim().Split('.');
        if (parts.Length != 2)
            return new LicenseStatus(LicenseState.Invalid, null, "The license text is damaged.");

        byte[] json;
        try { json = Convert.FromBase64String(parts[0]); }
        catch (FormatException) { return new LicenseStatus(LicenseState.Invalid, null, "The license text is damaged."); }

        if (!Signing.Verify(json, parts[1], publicPem))
            return new LicenseStatus(LicenseState.Invalid, null, "The license signature is not valid for this product.");

        LicenseDocument? doc;
        try { doc = JsonSerializer.Deserialize<LicenseDocument>(Encoding.UTF8.GetString(json), Json); }
        catch (JsonException) { doc = null; }
        if (doc is null || doc.MaxNodes < 1 || doc.ValidTo <= doc.ValidFrom)
            return new LicenseStatus(LicenseState.Invalid, null, "The license content is not valid.");

        // The signature and content are valid from here on, so the document is always returned.
        if (now < doc.ValidFrom)
            return new LicenseStatus(LicenseState.NotYetValid, doc, $"The license starts on {doc.ValidFrom:yyyy-MM-dd}.");

        if (now <= doc.ValidTo)
        {
            var remaining = doc.ValidTo - now;
            return remaining <= WarnBefore
                ? new LicenseStatus(LicenseState.ExpiringSoon, doc, $"The license expires in {Math.Ceiling(remaining.TotalDays):0} day(s).")
                : new LicenseStatus(LicenseState.Valid, doc, $"Licensed to {doc.Customer} until {doc.ValidTo:yyyy-MM-dd}, up to {doc.MaxNodes} node(s).");
        }

        if (now <= doc.ValidTo + GracePeriod)
            return new LicenseStatus(LicenseState.Grace, doc, $"The license expired on {doc.ValidTo:yyyy-MM-dd}; it still works until {doc.ValidTo + GracePeriod:yyyy-MM-dd}.");

        return new LicenseStatus(LicenseState.Expired, doc, $"The license expired on {doc.ValidTo:yyyy-MM-dd}.");
    }
}
